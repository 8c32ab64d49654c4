/*
 * Marker attribute with no members, allowed only on properties.
 */
using System;

[AttributeUsage(AttributeTargets.Property)]
public class ExposePropertyAttribute : Attribute
{
}
