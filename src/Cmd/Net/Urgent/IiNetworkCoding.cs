/*
 * Converts message classes both ways between the instrument's InstrumentMessageClass and the
 * program's MessageClass, and gives connection-based commands a shared base. Each direction maps
 * the severity bits selected by Mask, sending any unmatched value to Fatal, then copies the
 * ShowMessageBox flag separately. DebugOnly returns before that flag step in both directions, so
 * the result never carries ShowMessageBox.
 */
using Brimerel.Prometheus.Cmd;
using Brimerel.Prometheus.IO;

namespace Brimerel.Prometheus.Cmd.Net.Urgent
{
    /// <summary>
    /// Base for all classes which are nothing but a command
    /// </summary>
    public abstract class BaseCommand : ServiceCommand
    {
        /// <summary>
        /// ServiceCommand reads the connection's Controller as the origin, so a null connection
        /// cannot be passed here.
        /// </summary>
        public BaseCommand(Connection connection)
            : base(connection)
        {
        }
    }


    /// <summary>
    /// Mapping of message classes.
    /// </summary>
    static public class MessageClassConverter
    {
        static public MessageClass Convert(InstrumentMessageClass code)
        {
            // Compared on the whole value, not the masked bits, so only an exact DebugOnly takes
            // this shortcut; DebugOnly combined with ShowMessageBox falls through to the switch.
            if (code == InstrumentMessageClass.DebugOnly)
                return MessageClass.DebugOnly;
            MessageClass result;

            switch (code & InstrumentMessageClass.Mask)
            {
                case InstrumentMessageClass.LogOnly:
                    result = MessageClass.LogOnly;
                    break;
                case InstrumentMessageClass.Info:
                    result = MessageClass.Info;
                    break;
                case InstrumentMessageClass.Warning:
                    result = MessageClass.Warning;
                    break;
                case InstrumentMessageClass.Error:
                    result = MessageClass.Error;
                    break;
                case InstrumentMessageClass.Fatal:
                // Any severity not listed also becomes Fatal, so an unknown code is never dropped.
                default:
                    result = MessageClass.Fatal;
                    break;
            }

            // The flag is read from the unmasked code.
            if ((code & InstrumentMessageClass.ShowMessageBox) != 0)
            {
                result |= MessageClass.ShowMessageBox;
            }

            return result;
        }

        static public InstrumentMessageClass Convert(MessageClass code)
        {
            InstrumentMessageClass result;

            // Here DebugOnly is matched after masking, unlike the other direction.
            switch (code & MessageClass.Mask)
            {
                case MessageClass.DebugOnly:
                    // Returning at once drops any ShowMessageBox flag on a DebugOnly code.
                    return InstrumentMessageClass.DebugOnly;
                case MessageClass.LogOnly:
                    result = InstrumentMessageClass.LogOnly;
                    break;
                case MessageClass.Info:
                    result = InstrumentMessageClass.Info;
                    break;
                case MessageClass.Warning:
                    result = InstrumentMessageClass.Warning;
                    break;
                case MessageClass.Error:
                    result = InstrumentMessageClass.Error;
                    break;
                case MessageClass.Fatal:
                default:
                    result = InstrumentMessageClass.Fatal;
                    break;
            }

            if ((code & MessageClass.ShowMessageBox) != 0)
            {
                result |= InstrumentMessageClass.ShowMessageBox;
            }

            return result;
        }
    }
}
