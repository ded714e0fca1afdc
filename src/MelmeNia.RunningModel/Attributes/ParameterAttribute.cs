using System;

namespace MelmeNia.RunningModel.Attributes
{
	//marks a device property that the user sets
	[AttributeUsage(AttributeTargets.Property)]
	public class ParameterAttribute : Attribute
	{
		public bool Value { get; }

		/// <summary>
		/// Value is fixed where the attribute is applied, e.g. [Parameter(true)].
		/// </summary>
		public ParameterAttribute(bool value)
		{
			Value = value;
		}
	}
}
