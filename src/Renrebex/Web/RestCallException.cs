namespace Renrebex.Web
{
	/// <summary>
	/// A REST call that could not be made or whose answer could not be used.
	/// </summary>
	public class RestCallException : System.Exception
	{
		public RestCallException(string message, System.Exception cause) : base(message, cause)
		{
		}
	}
}
