using System;

namespace BriviRa.Quamelix.AddinFramework
{
	public enum ExceptionTypes
	{
		Error,
		Warning,
		BadError,
	}

	/// <summary>A channel that cannot start; tells the host whether to sign out or open the channel for editing.</summary>
	public class ChannelException : Exception
	{
		public ChannelException(string message) : base(message) { }

		public ChannelException(string message, Exception innerException) : base(message, innerException) { }

		public bool Deauthorize { get; set; }

		public bool EditChannel { get; set; }

		public ExceptionTypes ExceptionType { get; set; }
	}

	/// <summary>A start failure whose message the host shows to the user as it is.</summary>
	public class ShowMessageException : ChannelException
	{
		public ShowMessageException(string message) : base(message) { }

		public ShowMessageException(string message, Exception innerException) : base(message, innerException) { }
	}

	/// <summary>A start failure the add-in has already reported to the user; the host shows nothing more.</summary>
	public class HandledException : Exception
	{
		public HandledException(string message) : base(message) { }
	}
}
