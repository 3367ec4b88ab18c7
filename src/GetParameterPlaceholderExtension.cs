/*
 * Calls DbCommandBuilder's non-public GetParameterPlaceholder(int) through reflection, caching the
 * MethodInfo in a static field; invoking it on the given builder runs the provider's override.
 */
using System;
using System.Data.Common;
using System.Reflection;

namespace IvyOrm
{
	public static class GetParameterPlaceholderExtension
	{
		private static MethodInfo getParameterPlaceholderMethod;
		
		public static string GetParameterPlaceholder(this DbCommandBuilder commandBuilder, int parameterOrdinal)
		{
			if (commandBuilder == null)
			{
				throw new ArgumentNullException("commandBuilder");
			}
			
			if (getParameterPlaceholderMethod == null)
			{
				getParameterPlaceholderMethod = typeof(DbCommandBuilder).GetMethod("GetParameterPlaceholder",
																					BindingFlags.Instance | BindingFlags.NonPublic,
																					null,
																					new Type[] { typeof(int) },
																					null);
			}
			
			// Exceptions thrown by the provider arrive wrapped in TargetInvocationException.
			return (string)getParameterPlaceholderMethod.Invoke(commandBuilder, new object[] { parameterOrdinal });
		}
	}
}
