using System;

namespace NetSim.Gui
{
	/// <summary>
	/// Exception raised on data processing errors
	/// </summary>
	public class DataProcessingException : System.ApplicationException
	{
		/// <summary>
		/// Creates new default exemplar of exception.
		/// </summary>
		public DataProcessingException()
		{
		}

		/// <summary>
		/// Creates new exeption given the exception message.
		/// </summary>
		/// <param name="message">The message of the exception description.</param>
		public DataProcessingException(string message) : base(message)
		{
		}

		/// <summary>
		/// Creates new exemplar of exception.
		/// </summary>
		/// <param name="message">Message of the exception description.</param>
		/// <param name="innerException">Inner exception.</param>
		public DataProcessingException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}
