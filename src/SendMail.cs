/*
 * Exposes an SMTP mail sender to COM clients through late-bound IDispatch calls. A caller sets the
 * server, credentials and sender through write-only properties and queues recipients and
 * attachment paths with the Add methods. It then calls Process, which builds one MailMessage from
 * the queued state and sends it with SmtpClient. Process reports failure as false and leaves the
 * reason in ErrorMessage, so a COM client sees no exception.
 */
using System;
using System.Net;
using System.Net.Mail;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace SendMail
{
			#region "ISmtpSender"

			/// <summary>
			/// The fixed GUID and DispIds identify this interface to COM clients, so changing them
			/// breaks clients that were built against the current values.
			/// </summary>
			[ComVisible(true)]
			[Guid("3DD3DD6C-71C3-455E-8ABB-6CE0E36E5576")]
			[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
			public interface ISmtpSender
			{
				#region "Properties"

					[DispId(1)]
					string ServerName { set; }
	
					[DispId(2)]
					string UserName { set; }

					[DispId(3)]
					string Password { set; }

					[DispId(4)]
					int PortNumber { set; }
	
					[DispId(5)]
					bool UseSSL { set; }
	
					[DispId(6)]
					string Sender { set; }

					[DispId(7)]
					string XMailer { set; }

					/// <summary>
					/// This is the only readable property; Process clears it at the start of each
					/// call and fills it when the call fails.
					/// </summary>
					[DispId(8)]
					string ErrorMessage { get; }
	
				#endregion


				#region "Methods()"

					[DispId(101)]
					bool AddTo( string cTo );

					[DispId(102)]
					bool AddCC( string cCC );

					[DispId(103)]
					bool AddBCC( string cBCC );

					[DispId(104)]
					bool AddAttachment( string cFileName );

					[DispId(105)]
					bool Process( string cSubject, string cMailBody, bool lIsHTML );

				#endregion

			} // interface

			#endregion


			#region "Class SmtpSender"
			/// <summary>
			/// ClassInterfaceType.None means COM clients reach this class only through ISmtpSender.
			/// </summary>
			[ComVisible(true)]
			[Guid("1969032D-3259-4E5B-AC52-92E2F145AC53")]
			[ClassInterface(ClassInterfaceType.None)]
			[ProgId( "SendMail.SmtpSender" )]
			public class SmtpSender : ISmtpSender
			{
				#region "Class member()"

					protected string _cServerName;
					protected string _cUserName;
					protected string _cPassword;
					protected int _nPortNumber;
					protected bool _lUseSSL;
					protected string _cSender;
					protected string _cXMailer;

					/// <summary>
					/// These lists are never cleared, so recipients and attachments accumulate over
					/// repeated Process calls on one instance.
					/// </summary>
					protected List<string> _oTo;
					protected List<string> _oCC;
					protected List<string> _oBCC;
					protected List<string> _oAttachments;

					protected string _cErrorMessage;
	
				#endregion



				#region "Constructor"

					public SmtpSender()
					{
						_cServerName = "";
						_cUserName = "";
						_cPassword = "";
						// A port of 0 tells Process to keep SmtpClient's default port.
						_nPortNumber = 0;
						_lUseSSL = false;
						_cSender  = "";
						// Process adds this as the X-Mailer header unless a caller sets it to null
						// or empty.
						_cXMailer = "SendMail.DLL by www.quatelor.example";
	
						_cErrorMessage = "";
	
						_oTo = new List<string>();
						_oCC = new List<string>();
						_oBCC = new List<string>();
						_oAttachments = new List<string>();
					}  // Constructor

				#endregion



				#region "Properties"

					public string ServerName
					{
							set { _cServerName = value; }
					}


					public string UserName
					{
							set { _cUserName = value; }
					}


					public string Password
					{
							set { _cPassword = value; }
					}


					public int PortNumber
					{
							set { _nPortNumber = value; }
					}

	
					public bool UseSSL
					{
							set { _lUseSSL = value; }
					}
	

					public string Sender
					{
							set { _cSender = value; }
					}


					public string XMailer
					{
							set { _cXMailer = value; }
					}


					public string ErrorMessage
					{
							get { return _cErrorMessage; }
					}

				#endregion


				#region "Methods()"

					/// <summary>
					/// AddTo, AddCC, AddBCC and AddAttachment always return true and do no
					/// validation; Process checks the entries later.
					/// </summary>
					public bool AddTo( string cTo )
					{
						_oTo.Add( cTo );
						return true;
					} // AddTo( string cTo )

	
					public bool AddCC( string cCC )
					{
						_oCC.Add( cCC );
						return true;
					} // AddCC()


					public bool AddBCC( string cBCC )
					{
						_oBCC.Add( cBCC );
						return true;
					} // AddBCC()


					public bool AddAttachment( string cFileName )
					{
						_oAttachments.Add( cFileName );
						return true;
					} // AddAttachment()


					/// <summary>
					/// Sends one message built from the current field values and returns true on
					/// success.
					/// </summary>
					public bool Process( string cSubject, string cMailBody, bool lIsHTML)
					{
						MailMessage _oMailMessage;
						bool _bRetVal;
						SmtpClient _oSmtpClient;

						_cErrorMessage = "";
						_oMailMessage = new MailMessage();
						_oMailMessage.Subject = cSubject;
		                _oMailMessage.Body    = cMailBody;
						_oMailMessage.IsBodyHtml = lIsHTML;

						// This check counts raw entries, so lists holding only empty strings pass
						// it even though the loops below skip every one of them.
						if ( _oTo.Count == 0 && _oCC.Count == 0 && _oBCC.Count == 0 )
						{
							// This early return happens before the try block.
							_cErrorMessage = "no recipient";
							return false;
						} // no recipient?

						try
						{
						// An empty or malformed sender makes MailAddress throw, and the catch
						// turns that into a false result.
						_oMailMessage.Sender = new MailAddress( _cSender );
						_oMailMessage.From   = new MailAddress( _cSender );

						foreach ( String _cTo in _oTo )
						{
							if ( !String.IsNullOrEmpty( _cTo ) ) 
							{
								_oMailMessage.To .Add( _cTo );
							}
						} // foreach (String _cTo in _oTo)


						foreach ( String _cCC in _oCC )
						{
							if ( !String.IsNullOrEmpty( _cCC ) ) 
							{
								_oMailMessage.CC .Add( _cCC );
							}
						} // foreach (String _cCC in _oCC)


						foreach ( String _cBCC in _oBCC )
						{
							if ( !String.IsNullOrEmpty( _cBCC ) ) 
							{
								_oMailMessage.Bcc.Add( _cBCC );
							}
						} // foreach (String _cBCC in _oBCC)


						// Attachment paths are not filtered, so an empty or missing file throws
						// and fails the whole send.
						foreach ( String _cFileName in _oAttachments )
						{
							_oMailMessage.Attachments.Add( new System.Net.Mail.Attachment( _cFileName ) );
						} // foreach (String _cFileName in _oAttachments)

						_bRetVal = true;
						if ( !String.IsNullOrEmpty( _cXMailer ) )
						{
							_oMailMessage.Headers.Add("X-Mailer", _cXMailer );
						} // if ( !String.IsNullOrEmpty( _cXMailer ) )

							_oSmtpClient = new SmtpClient();
							_oSmtpClient.Host = _cServerName;

							if ( _nPortNumber != 0 )
							{
								_oSmtpClient.Port = _nPortNumber;
							} // if ( _nPortNumber != 0 )

							_oSmtpClient.DeliveryMethod = SmtpDeliveryMethod.Network;

							// Credentials are set only for names of two or more characters; a
							// one-character name such as "a" sends without authentication.
							if ( _cUserName.Length > 1 )
							{
	            				_oSmtpClient.UseDefaultCredentials = false;
					            _oSmtpClient.Credentials = new System.Net.NetworkCredential( _cUserName, _cPassword );
							} // if ( _cUserName.Length > 1 )

							if ( _lUseSSL )
							{
								_oSmtpClient.EnableSsl = true;
							} // if ( _lUseSSL )

							// Send blocks until the server accepts the message or throws.
							_oSmtpClient.Send( _oMailMessage );
						}
						catch ( Exception ex ) 
						{ 
							 // Debug.WriteLine is compiled only into DEBUG builds, so release
							 // builds keep the error only in _cErrorMessage.
							 System.Diagnostics.Debug.WriteLine( "Error at SmtpSender:Process:\r\n" + ex.Message + "\r\n" + ex.StackTrace );
							_cErrorMessage = ex.Message;
							_bRetVal = false;
						}

						_oSmtpClient = null;
						// Disposing the message also releases the attachments and their open file
						// streams.
						_oMailMessage.Dispose();
						_oMailMessage = null;
						return _bRetVal;
					} // Process

				#endregion

			} // SmtpSender : ISmtpSender

			#endregion

} // namespaceSendMail
