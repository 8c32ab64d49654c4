/*
 * Serializable row that pairs an ID key with its text, both kept in private serialized fields
 * behind get/set properties.
 */
using System;
using UnityEngine;

[Serializable]
public class LocalizTableData 
{
	[SerializeField]
	private System.String id;
	[ExposePropertyAttribute]
	public System.String ID
	{
		get { return id; }
		set { id = value; }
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
