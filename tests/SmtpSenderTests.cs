/*
 * Tests drive SmtpSender through ISmtpSender against an SMTP server running in the test process on
 * the loopback interface, then inspect what that server stored. MailServer starts the SmtpServer
 * package on a free port and appends each transaction's envelope recipients and raw message text
 * to its lists. Given a certificate, it also requires authentication. Each test builds a sender
 * with NewSender aimed at that port, sets recipients, attachments or credentials, calls Process
 * and checks its result, ErrorMessage and the server's lists.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.ComponentModel;
using SmtpServer.Mail;
using SmtpServer.Protocol;
using SmtpServer.Storage;
using Xunit;

namespace SendMail.Tests
{
			#region "MailServer"

			// The SmtpServer package on 127.0.0.1, keeping what it receives until the test run ends
			public class MailServer : MessageStore
			{
				/// <summary>
				/// Chosen by FreePort before the server starts; tests hand it to NewSender.
				/// </summary>
				public int nPort;
				/// <summary>
				/// Holds envelope recipients, so BCC addresses show up here even though they are
				/// absent from the message text.
				/// </summary>
				public List<string> oRecipients = new List<string>();
				public List<string> oMessages = new List<string>();

				public MailServer( X509Certificate2 oCertificate = null )
				{
					ServiceProvider _oServices;

					nPort = FreePort();
					_oServices = new ServiceProvider();
					_oServices.Add( this );
					// Accepts only the pair user/secret, which is what LoginOverTls sends before
					// switching to a wrong password.
					_oServices.Add( new DelegatingUserAuthenticator( ( cUser, cPassword ) => cUser == "user" && cPassword == "secret" ) );

					// The task from StartAsync is discarded, so the constructor returns while the
					// server keeps running in the background.
					_ = new SmtpServer.SmtpServer( new SmtpServerOptionsBuilder().ServerName( "localhost" ).Endpoint( oBuilder =>
					{
						oBuilder.Endpoint( new IPEndPoint( IPAddress.Loopback, nPort ) );
						if ( oCertificate != null )
						{
							// Only with a certificate is login demanded; otherwise mail is
							// accepted without authentication.
							oBuilder.Certificate( oCertificate ).AuthenticationRequired();
						} // if ( oCertificate != null )
					} ).Build(), _oServices ).StartAsync( CancellationToken.None );
				} // Constructor


				/// <summary>
				/// Binding port 0 makes the OS pick an unused port, which is read and released;
				/// Failure also uses such a port with nothing listening to force a connection
				/// error.
				/// </summary>
				public static int FreePort()
				{
					TcpListener _oListener = new TcpListener( IPAddress.Loopback, 0 );
					int _nPort;

					_oListener.Start();
					_nPort = ( (IPEndPoint) _oListener.LocalEndpoint ).Port;
					_oListener.Stop();
					return _nPort;
				} // FreePort()


				public override Task<SmtpResponse> SaveAsync( ISessionContext oContext, IMessageTransaction oTransaction, ReadOnlySequence<byte> oBuffer, CancellationToken oCancel )
				{
					// Appends rather than replaces, so the lists grow across several sends to one
					// server.
					oRecipients.AddRange( oTransaction.To.Select( oTo => oTo.AsAddress() ) );
					// Decodes the whole raw message as UTF-8 so tests can search headers and parts
					// as text.
					oMessages.Add( Encoding.UTF8.GetString( oBuffer.ToArray() ) );
					return Task.FromResult( SmtpResponse.Ok );
				} // SaveAsync()

			} // MailServer : MessageStore

			#endregion


			#region "Class SmtpSenderTests"

			public class SmtpSenderTests
			{
				/// <summary>
				/// Callers still add recipients, because Process fails without one.
				/// </summary>
				protected static ISmtpSender NewSender( int nPort )
				{
					ISmtpSender _oSender = new SmtpSender();
					_oSender.ServerName = "127.0.0.1";
					_oSender.PortNumber = nPort;
					_oSender.Sender = "from@example.com";
					return _oSender;
				} // NewSender()


				[Fact]
				public void ComposeAndSend()
				{
					MailServer _oServer = new MailServer();
					ISmtpSender _oSender = NewSender( _oServer.nPort );
					string _cFileName = Path.Combine( Directory.CreateTempSubdirectory().FullName, "report.txt" );

					File.WriteAllText( _cFileName, "attached" );
					_oSender.AddTo( "to@example.com" );
					// The expected recipient list below has only three addresses, so this empty
					// entry never reaches the envelope.
					_oSender.AddTo( "" );
					_oSender.AddCC( "cc@example.com" );
					_oSender.AddBCC( "bcc@example.com" );
					_oSender.AddAttachment( _cFileName );
					_oSender.XMailer = "Custom Mailer";

					Assert.True( _oSender.Process( "Hello", "<b>Body</b>", true ), _oSender.ErrorMessage );
					// Sorting makes the check independent of envelope order.
					Assert.Equal( new[] { "bcc@example.com", "cc@example.com", "to@example.com" }, _oServer.oRecipients.Order() );
					string _cMessage = Assert.Single( _oServer.oMessages );
					Assert.Contains( "Subject: Hello", _cMessage );
					Assert.Contains( "From: from@example.com", _cMessage );
					Assert.Contains( "text/html", _cMessage );
					Assert.Contains( "report.txt", _cMessage );
					Assert.Contains( "X-Mailer: Custom Mailer", _cMessage );
					Assert.DoesNotContain( "bcc@example.com", _cMessage );

					// The second send reuses the same sender with its recipients and attachment;
					// with XMailer cleared, the header is left out of the second stored message.
					_oSender.XMailer = "";
					Assert.True( _oSender.Process( "Hello", "Body", false ), _oSender.ErrorMessage );
					Assert.DoesNotContain( "X-Mailer", _oServer.oMessages[ 1 ] );
				} // ComposeAndSend()


				[Fact]
				public void LoginOverTls()
				{
					// Self-signed and valid from one day back to one day ahead, so it is current
					// while the test runs.
					X509Certificate2 _oCertificate = new CertificateRequest( "CN=localhost", RSA.Create( 2048 ), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1 )
						.CreateSelfSigned( DateTimeOffset.Now.AddDays( -1 ), DateTimeOffset.Now.AddDays( 1 ) );
					// This process-wide callback accepts only the test certificate.
					ServicePointManager.ServerCertificateValidationCallback = ( oSender, oCertificate, oChain, oErrors ) => oCertificate.Equals( _oCertificate );
					MailServer _oServer = new MailServer( _oCertificate );
					ISmtpSender _oSender = NewSender( _oServer.nPort );

					_oSender.AddTo( "to@example.com" );
					_oSender.UserName = "user";
					_oSender.Password = "secret";
					_oSender.UseSSL = true;
					Assert.True( _oSender.Process( "Hello", "Body", false ), _oSender.ErrorMessage );
					Assert.Single( _oServer.oMessages );

					// With a wrong password, Process fails with the server's rejection text and
					// nothing more is stored.
					_oSender.Password = "wrong";
					Assert.False( _oSender.Process( "Hello", "Body", false ) );
					Assert.Contains( "authentication required", _oSender.ErrorMessage );
					Assert.Single( _oServer.oMessages );
				} // LoginOverTls()


				[Fact]
				public void Failure()
				{
					MailServer _oServer = new MailServer();
					ISmtpSender _oSender = NewSender( _oServer.nPort );

					// No recipient: Process fails with a fixed message and the server receives
					// nothing.
					Assert.False( _oSender.Process( "Hello", "Body", false ) );
					Assert.Equal( "no recipient", _oSender.ErrorMessage );
					Assert.Empty( _oServer.oMessages );

					// Nothing listens on a fresh free port, so the connection fails and some error
					// text is set.
					_oSender = NewSender( MailServer.FreePort() );
					_oSender.AddTo( "to@example.com" );
					Assert.False( _oSender.Process( "Hello", "Body", false ) );
					Assert.NotEmpty( _oSender.ErrorMessage );

					_oSender = NewSender( _oServer.nPort );
					_oSender.AddTo( "to@example.com" );
					// An empty sender makes the error mention an address.
					_oSender.Sender = "";
					Assert.False( _oSender.Process( "Hello", "Body", false ) );
					Assert.Contains( "address", _oSender.ErrorMessage );

					_oSender = NewSender( _oServer.nPort );
					_oSender.AddTo( "to@example.com" );
					// A missing attachment makes the error name the file; across all these
					// failures the server stored no message.
					_oSender.AddAttachment( "{missing}.txt" );
					Assert.False( _oSender.Process( "Hello", "Body", false ) );
					Assert.Contains( "{missing}.txt", _oSender.ErrorMessage );
					Assert.Empty( _oServer.oMessages );
				} // Failure()

			} // SmtpSenderTests

			#endregion

} // namespace SendMail.Tests
