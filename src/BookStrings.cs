/*
 * Unity asset that stores a sheet name, a worksheet name and an array of BookStringsData rows,
 * with both names exposed as properties.
 */
using System;
using UnityEngine;

[Serializable]
public  class BookStrings : ScriptableObject
{
	[HideInInspector] [SerializeField]
	public string sheetName = string.Empty;
	[HideInInspector] [SerializeField]
	public string worksheetName = string.Empty;

			
	public BookStringsData[] dataArray = null;
	
	
	[ExposePropertyAttribute]
	public string SheetName
	{
		get { return sheetName; }
		set { sheetName = value; }
	}		

	[ExposePropertyAttribute]
	public string WorksheetName
	{
		get { return worksheetName; }
		set { worksheetName = value; }
	}		
private void OnEnable()
{
	// A new asset starts with a null array, and an empty one lets callers loop over it without a
	// null check.
	if( dataArray == null )
	{
		dataArray = new BookStringsData[0];
	}
}
}
