namespace MelriVik.GoCurrent.Client.Common.Utils;

public static class ExceptionExtensions
{
	/// <summary>
	/// The exception and its inner exceptions, outermost first; nothing for null.
	/// </summary>
	public static IEnumerable<Exception> EnumerateAll(this Exception? exception)
	{
		while (exception != null)
		{
			yield return exception;
			exception = exception.InnerException;
		}
	}
}
