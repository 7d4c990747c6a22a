/*
 * Marker attribute without members, for classes, constructors and methods.
 */
using System;

namespace NCoverExplorer.Core.Utilities
{
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Constructor | AttributeTargets.Method)]
	internal class CoverageExcludeAttribute : Attribute
	{
	}
}
