using System;
using SendMail;

// Sends one mail through SmtpSender as a COM client does:
// dotnet run --project example -- <server> <port> <sender> <to> <subject> <body> [<attachment>]
public static class Program
{
	public static int Main( string[] aArgs )
	{
		ISmtpSender _oSender = new SmtpSender();

		_oSender.ServerName = aArgs[ 0 ];
		_oSender.PortNumber = int.Parse( aArgs[ 1 ] );
		_oSender.Sender = aArgs[ 2 ];
		_oSender.AddTo( aArgs[ 3 ] );
		// The attachment is the optional seventh argument; the first six are required.
		if ( aArgs.Length > 6 )
		{
			_oSender.AddAttachment( aArgs[ 6 ] );
		} // if ( aArgs.Length > 6 )

		// False sends the body as plain text; the tests get text/html when it is true.
		if ( _oSender.Process( aArgs[ 4 ], aArgs[ 5 ], false ) )
		{
			Console.WriteLine( "sent" );
			return 0;
		} // if ( _oSender.Process() )

		Console.WriteLine( _oSender.ErrorMessage );
		return 1;
	} // Main()
} // Program
