/*
 * Two exception types build their message with string.Format from a format and its arguments.
 * Beside them are small helpers: Assert throws a given exception when a condition is false, and
 * IsEmpty treats null and empty strings alike.
 */
using System;


namespace Tools
{
	public class UserInputException : Exception
	{
		public UserInputException (string Format, params object[] Args) : base (string.Format (Format, Args))
		{
		}
	}


	public class ApplicationErrorException : Exception
	{
		public ApplicationErrorException (string Format, params object[] Args) : base (string.Format (Format, Args))
		{
		}
	}


	public static class Assertions
	{
		/// <summary>
		/// Callers build the exception before the call, even when the condition holds.
		/// </summary>
		public static void Assert (bool Condition, Exception Error)
		{
			if (! Condition)
				throw Error;
		}


		public static void AssertNotNull (object Value, Exception Error)
		{
			Assert (Value != null, Error);
		}
	}


	public static class InputVerifier
	{
		public static bool IsEmpty (string Value)
		{
			return string.IsNullOrEmpty (Value);
		}
	}
}
