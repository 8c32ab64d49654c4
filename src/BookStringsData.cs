/*
 * Serializable row that pairs a locaid key with its text, both kept in private serialized fields
 * behind get/set properties.
 */
using System;
using UnityEngine;

[Serializable]
public class BookStringsData 
{
	[SerializeField]
	private System.String locaid;
	[ExposePropertyAttribute]
	public System.String Locaid
	{
		get { return locaid; }
		set { locaid = value; }
	}
	[SerializeField]
	private System.String text;
	[ExposePropertyAttribute]
	public System.String Text
	{
		get { return text; }
		set { text = value; }
	}
			
}
