using System;
using System.Reflection;
using System.Diagnostics;

namespace DRAVEVIO.Robotics.ACPM
{
	/// <summary>
	/// Delegate Utility
	/// </summary>
	public static class DelegateUtility
	{
		public static string GetImplementationName(Delegate implement)
		{
			return GetImplementation(implement).Name;
		}

		public static MethodInfo GetImplementation(Delegate implement)
		{
			// The delegate's Method property gives the method the delegate invokes.
			MethodInfo method = implement.Method;

			Debug.Assert(null != method, "Reflection Failed", "Expected MethodInfo");

			// Debug builds assert first, and every build throws ArgumentException when no
			// MethodInfo is returned.
			if (null == method)
			{
				throw new ArgumentException("Something wrong with delegate.");
			}

			return method;
		}
	}
}
