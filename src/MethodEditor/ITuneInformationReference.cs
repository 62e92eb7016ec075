namespace Brimerel.MethodEditor.Link.Data
{
    /// <summary>
    /// Reference to a tune file that a method can select.
    /// </summary>
    public interface ITuneInformationReference
    {
    }
}
