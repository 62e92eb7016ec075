using System; 
using System.Security.Principal;
using System.Text;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Security;


namespace Brimerel.Prometheus
{

////////////////////////////////////////////////////////////////////////////////
//
// Class CallerInfo
//
// Purpose:
//		This immutable class describes the originator of a call into the service
//		by operating system user identification, computer, application and process ID.
//
[Serializable]
public class CallerInfo
{

//
// Format
//
public enum Format { Short = 0, Log, Long, UserName };

//
// Creation
//
public CallerInfo( string workstation, string accountName, string userName, 
				   string applicationName, int pid)
{
	m_workstation = workstation;
	m_accountName = accountName;
	m_userName = userName;
	m_applicationName = applicationName;
	m_pid = pid;
}

//
// Properties
//
public string Workstation {get{return m_workstation;}}
public string AccountName {get{return m_accountName;}}
public string UserName {get{return m_userName;}}
public string ApplicationName {get{return m_applicationName;}}
public int Pid {get{return m_pid;}}

private string m_workstation;
private string m_accountName;
private string m_userName;
private string m_applicationName;
private int m_pid;

//
// ToString
//
public string ToString(Format format)
{
	switch (format)
	{
	// Short and any undefined format value both use this layout.
	default: 
		return string.Format("{0}({1}) from {2}.{3}({4})", AccountName, 
			  UserName, Workstation, ApplicationName, Pid);

	case Format.Log: 
		return string.Format("[Acc={0}][User={1}][Comp={2}][App={3}][PID={4}]", 
			 AccountName, UserName, Workstation, ApplicationName, Pid);

	case Format.Long:
		return string.Format( "[AccountName={0}][UserName={1}][Computer={2}][Application={3}]" +
							  "[ProcessIdentifier={4}]",  
			 AccountName, UserName, Workstation, ApplicationName, Pid);
			
	case Format.UserName: return string.Format("{0}({1})", AccountName, UserName);
	}
}// ToString

public override string ToString() 
{
	return ToString(Format.Short);
}// ToString


//
// GetUserName
//
// Purpose: 
//		Retrieve the logged user name of the calling thread either as account 
//		name (domain\user) or as display name.
//
[DllImport("Secur32.dll", EntryPoint="GetUserNameExW")]
extern private static bool GetUserNameEx(int enumNameFormat, 
			[MarshalAs(UnmanagedType.LPWStr)] StringBuilder buffer, ref Int32 size);

public static string GetUserName(bool clearText)
{	
	StringBuilder name = new StringBuilder(1001);
	// One character of the buffer is held back for the terminating NUL.
	int capacity = name.Capacity - 1;
	GetUserNameEx(clearText ? 3 /*NameDisplay*/ : 2 /*NameSamCompatible*/, name, ref capacity); 
	return name.ToString(); 
}

//
// Current 
//
private static CallerInfo m_current;
public static CallerInfo Current
{
get
{	
	// The value is built once and cached, so it keeps the identity and process seen on first use.
	if (m_current == null)
	{	
		Process currentProcess = Process.GetCurrentProcess();
		m_current = new CallerInfo( Environment.MachineName, GetUserName(false), GetUserName(true),
					currentProcess.ProcessName, currentProcess.Id);
	}
	return m_current;
}
}

private static CallerInfo m_instrument;
public static CallerInfo Instrument
{
get
{	
	if (m_instrument == null)
	{	
		// This placeholder marks a call with no real originator; its Pid is -1.
		m_instrument = new CallerInfo( "(none)", "(none)", "(none)", "(none)", -1);
	}
	return m_instrument;
}
}

} // class CallerInfo



////////////////////////////////////////////////////////////////////////////////
//
// Class CharTokenStream
//
// Purpose:
//		This simple class serves as input to a recursive descent parser and offers 
//		single character reading and pushback.
//
public class CharTokenStream
{

//
// Constructor
// 
public CharTokenStream(string s) 
{
	m_string = new StringBuilder(s);
}//Constructor

//
// Private data
//
private StringBuilder m_string;
private int m_position = 0;

//
// Position property
//
public int Position 
{
	get {return m_position;}

	set 
	{
		// Position may equal Length, which means the stream is at its end.
		if (value < 0 || value > m_string.Length)
			throw new ArgumentOutOfRangeException("Position");
		m_position = value;
	}
}

//
// Flush method
//
public void Flush()
{
	// Flush consumes the rest of the text, so AtEnd becomes true.
	m_position = m_string.Length;
}

//
// AtEnd property
//
public bool AtEnd {get {return m_position == m_string.Length;}}

//
// Next property
//
public char Next 
{
	// At the end this returns '\0' without advancing, so a NUL in the text looks like the end.
	get {return AtEnd ? '\0' : m_string[m_position++];}
}

//
// Peek property
//
public char Peek
{
	get {return AtEnd ? '\0' : m_string[m_position];}
}

//
// JumpOverWhite method
//
public void JumpOverWhite()
{
	// This stops at the end because Peek then returns '\0', which is not whitespace.
	while (Char.IsWhiteSpace(Peek))
		m_position++;
}
public void JumpOverWhite(string exception)
{
	char val;
	// Whitespace listed in exception stops the skip, e.g. "\n" keeps line breaks as tokens.
	while (Char.IsWhiteSpace(val = Peek) && -1 == exception.IndexOf(val))
		m_position++;
}

}//class CharTokenStream

}//namespace Brimerel.Prometheus
