/*
 * Parses multi-line "Name = Value" text into typed setting items that derived classes register in
 * m_items. Scan first restores the defaults of every item touched by the previous call. It then
 * splits the text into lines, cuts each line into a name and the rest, looks the name up, and lets
 * that Item parse and store the value. Only the first error is returned, but all later lines are
 * still processed.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Globalization;

using Brimerel.Prometheus.Cmd;


namespace Brimerel.Prometheus
{
////////////////////////////////////////////////////////////////////////////////
// 
// AssignmentParser
//
// Purpose:
//		This class offers methods that retrieve settings given in assignment 
//		notation ("Name = Value").
//
////////////////////////////////////////////////////////////////////////////////
public class AssignmentParser
{
	protected static Encoding m_encoder = ServiceCommand.Encoding;

//
// Constructor
//
protected AssignmentParser()
{
	// The dictionary uses the default comparer, so setting names are matched case-sensitively.
	m_items = new Dictionary<string, Item>(271);
	m_usedItems = new List<Item>(100);
}//Constructor

//
// EnumDescriptor 
//
protected struct EnumDescriptor
{
public EnumDescriptor(string name, int value) { m_name = name; m_value = value;}
public string m_name;
public int m_value;
}

//
// Item
//
protected class Item
{
	Dictionary<string, int> m_enums;

	int m_int, m_defaultInt;
	double m_double, m_defaultDouble;
	string m_string, m_defaultString;

	bool m_assigned;
	bool m_isDouble, m_isInt32, m_isString;

/// <summary>
/// With no type flag set, Scan treats this item as an enumeration. Names are stored lower-cased, so
/// "ON" and "on" map to the same value. Enum and plain int items share m_int.
/// </summary>
public Item( int defaultValue, params EnumDescriptor[] valueList)
{
	m_isDouble = false; m_isInt32 = false; m_isString = false;
	m_defaultInt = defaultValue;
	m_defaultDouble = 0.0;
	m_defaultString = null;
	m_enums = new Dictionary<string, int>();
	foreach (EnumDescriptor x in valueList) 
	{
		m_enums[x.m_name.ToLowerInvariant()] = x.m_value;
	};
	Reset();
}
public Item(int defaultValue)
{
	m_isDouble = false; m_isInt32 = true; m_isString = false;
	m_defaultInt = defaultValue;
	m_defaultDouble = 0.0;
	m_defaultString = null;
	Reset();
}

public Item(double defaultValue)
{
	m_isDouble = true; m_isInt32 = false; m_isString = false;
	m_defaultInt = -1;
	m_defaultDouble = defaultValue;
	m_defaultString = null;
	Reset();
}

public Item(string defaultValue)
{
	m_isDouble = false; m_isInt32 = false; m_isString = true;
	m_defaultInt = -1;
	m_defaultDouble = 0.0;
	m_defaultString = defaultValue;
	Reset();
}

/// <summary>
/// Restores only the field that matches the item's kind and marks the item as not assigned.
/// </summary>
public void Reset()
{
	m_assigned = false;
	if (m_isDouble)
		m_double = m_defaultDouble;
	else if (m_isString)
		m_string = m_defaultString;
	else
		m_int = m_defaultInt;
}

public bool Assigned {get{return m_assigned;}}
public int Int32Value {get{return m_int;}}
public double DoubleValue {get{return m_double;}}
public string StringValue {get{return m_string;}}
public bool IsString {get{return m_isString;}}

/// <summary>
/// Returns null on success or an error message. A failed TryParse or lookup still writes 0 through
/// the out argument and leaves Assigned false.
/// </summary>
public string Scan(string valueString)
{
	if (m_isDouble)
	{
		if (!double.TryParse(valueString, NumberStyles.Float, NumberFormatInfo.InvariantInfo, out m_double))
			return "The value \"" + valueString + "\" is not a floating point number.";
	}
	else if (m_isInt32)
	{
		if (!int.TryParse(valueString, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out m_int))
			return "The value \"" + valueString + "\" is not an integer number.";
	}
	else if (m_isString)
	{
		m_string = valueString;
	}
	else
	{
		if (!m_enums.TryGetValue(valueString.ToLowerInvariant(), out m_int))
			return "The value \"" + valueString + "\" is unknown in this context.";
	}

	m_assigned = true;
	return null;
}

}//class Item

protected Dictionary<string, Item> m_items;
private List<Item> m_usedItems;

//
// Line break characters (=EOL) are \r, \n or the concatenation of the two
//
private readonly char[] m_elemDelim = new char[] {'\r','\n'};
private readonly char[] m_separators = new char[] {'=','\t',' '};

//
// Scan
//
// Purpose:
//		Parses the assignment lines and assigns the values to the known items.
//
protected string Scan( string values, bool allowUnknown)
{
	string firstError = null;

	//
	// Reset the items found in previous usage
	//
	foreach (Item x in m_usedItems)
	{
		x.Reset();
	}
	// Items touched by the previous Scan are reset first, so values from an earlier text cannot
	// leak into this one.
	m_usedItems.Clear();

	foreach (string line in values.Split(m_elemDelim, StringSplitOptions.RemoveEmptyEntries))
	{
		// With a count of 2 the line yields at most a name and the rest of the line; for example,
		// "Width=10" gives "Width" and "10". Empty pieces from repeated separators are dropped.
		string[] analyzed = line.Split(m_separators, 2, StringSplitOptions.RemoveEmptyEntries);
		if (analyzed.Length < 1 || analyzed[0] == "") 
			continue;

		Item item;
		if (!m_items.TryGetValue(analyzed[0], out item))
		{
			if (!allowUnknown)
				firstError = firstError ?? "Unknown setting name \"" + analyzed[0] + "\"";
			continue;
		}

		// A name without a value is accepted only for string items, which then receive an empty
		// string.
		if (analyzed.Length != 2 && !item.IsString) 
		{
			firstError = firstError ?? "Malformed setting \"" + line + "\"";
			continue;
		}
			
		// The item is recorded before parsing, so even a failed value is reset on the next Scan.
		m_usedItems.Add(item);
		//
		// Build an absolute valid value
		//
		string error = item.Scan(analyzed.Length != 2 ? "" : analyzed[1].Trim());
		if (error != null)
		{
			firstError = firstError ?? analyzed[0] + ": " + error;
		}
	}

	return firstError;
}//Scan

}//class AssignmentParser

}//namespace Brimerel.Prometheus
