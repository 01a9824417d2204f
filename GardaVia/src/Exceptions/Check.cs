/*
 * Argument guards that throw on a bad value and otherwise return it unchanged, so a check can sit
 * inline in an assignment.
 */
using System;

namespace GardaVia.Exceptions
{
	public static class Check
	{
		public static T NotNull<T>(T value, string parameterName) where T : class
		{
			if (value == null)
			{
				throw new ArgumentNullException(parameterName);
			}

			return value;
		}

		/// <summary>
		/// Null and "" both throw ArgumentException here, not ArgumentNullException.
		/// </summary>
		public static string NotEmpty(string value, string parameterName)
		{
			if (string.IsNullOrEmpty(value))
			{
				throw new ArgumentException("The string " + parameterName + " can not be empty or contain only whitespace");
			}
			return value;
		}


	}
}
