using System;

/// <summary>
/// Editor marker: the field is shown but not editable in the inspector.
/// </summary>
[AttributeUsage(AttributeTargets.Field)]
public class InspectorReadOnlyAttribute : Attribute
{
}

/// <summary>
/// Editor marker: the method gets a button in the inspector.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public class InspectorButtonAttribute : Attribute
{
}
