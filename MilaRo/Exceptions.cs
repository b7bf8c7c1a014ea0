using System;

namespace MilaRo
{
	/// <summary>
	/// The server answered a request with an error return code.
	/// </summary>
	public class MilaRoException : Exception
	{
		private ResponseMessage myResponse;

		public MilaRoException(ResponseMessage response)
			: base(response.Header.ReturnMessage)
		{
			myResponse = response;
		}

		public ResponseMessage Response
		{
			get { return myResponse; }
		}
	}

	/// <summary>
	/// The server needs a login first (return code 10), or no credentials were given for it.
	/// </summary>
	public class AuthenticationRequiredException : Exception
	{
	}

	/// <summary>
	/// The server refused the credentials (return code 11).
	/// </summary>
	public class AuthenticationFailedException : Exception
	{
	}

	/// <summary>
	/// The logged in user may not run the command (return code 12).
	/// </summary>
	public class InsufficientPermissionsException : Exception
	{
	}

	/// <summary>
	/// There is no live socket to send or receive on.
	/// </summary>
	public class ConnectionTerminatedException : Exception
	{
	}

	/// <summary>
	/// The connection failed while data was being received.
	/// </summary>
	public class ConnectionException : Exception
	{
		public ConnectionException(string message, Exception innerException)
			: base(message, innerException)
		{
		}
	}

	/// <summary>
	/// The greeting does not come from a milaro server.
	/// </summary>
	public class InvalidServerException : Exception
	{
	}

	/// <summary>
	/// The RemoteServer holds no live connection.
	/// </summary>
	public class NotConnectedException : Exception
	{
	}
}
