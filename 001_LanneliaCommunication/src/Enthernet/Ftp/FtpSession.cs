using System;
using System.Collections.Generic;
using LanneliaCommunication.Core.Pipe;
using LanneliaCommunication.Core;
using System.Text;

namespace LanneliaCommunication.Enthernet.Ftp
{
	/// <summary>
	/// Ftp client login information
	/// </summary>
	public class FtpSession : ISessionContext
	{
		/// <summary>
		/// Default constructor
		/// </summary>
		public FtpSession( )
		{
			// A session starts as "anonymous", with an empty client id, until login fills it in.
			UserName  = "anonymous";
			ClientId  = string.Empty;
			Tag       = null;
		}

		#region Public Properties
		/// <inheritdoc cref="ISessionContext.Session"/>
		public PipeTcpNet Session { get; set; }

		/// <inheritdoc cref="ISessionContext.UserName"/>
		public string UserName { get; set; }

		/// <inheritdoc cref="ISessionContext.Tag"/>
		public object Tag { get; set; }

		/// <inheritdoc cref="ISessionContext.ClientId"/>
		public string ClientId { get; set; }

		/// <summary>
		/// The text encoding used for the commands of the current session
		/// </summary>
		internal Encoding Encoding { get; set; } = Encoding.Default;
		#endregion

		#region Public Method

		/// <summary>
		/// Gets the virtual folder path of the current client session. For example, if the current base directory is c:\, and the current session CurrentDirectory is /images, this function will return c:\images
		/// </summary>
		/// <param name="basePath">The basic file storage path of the server</param>
		/// <returns>Returns the file path seen by the client</returns>
		public string GetPhysicalPath( string basePath )
		{
			// For example, base "D:\ftp" with CurrentDirectory "images" becomes "/images", then
			// "\images", giving "D:\ftp\images".
			string currentDirectory = CurrentDirectory;
			if(string.IsNullOrEmpty(currentDirectory)) currentDirectory = "/";
			if (!currentDirectory.StartsWith( "/" )) currentDirectory = "/" + currentDirectory;

			currentDirectory = NormalizeVirtualPath( currentDirectory );
			return basePath + currentDirectory;
		}

		/// <summary>
		/// Splits on both slash kinds and drops empty and dot-only segments. ".." removes the
		/// previous kept segment but never climbs above the root, so "/a/../../b/./c" becomes
		/// "\b\c". The result always starts with one separator, and an empty path gives just the
		/// separator.
		/// </summary>
		private static string NormalizeVirtualPath( string path )
		{
			List<string> parts = new List<string>( );
			foreach (string part in path.Split( new char[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries ))
			{
				string trimmed = part.Trim( );
				if (trimmed.Trim( '.' ).Length == 0)
				{
					if (trimmed == ".." && parts.Count > 0) parts.RemoveAt( parts.Count - 1 );
					continue;
				}
				parts.Add( part );
			}
			return System.IO.Path.DirectorySeparatorChar + string.Join( System.IO.Path.DirectorySeparatorChar.ToString( ), parts );
		}

		/// <summary>
		/// Returns the file path of the current client session. For example, if the current base directory is c:\, the current session CurrentDirectory is /images, and the fileName is test.jpg, this function will return c:\images\test.jpg
		/// </summary>
		/// <param name="basePath">basePath</param>
		/// <param name="fileName">fileName</param>
		/// <returns>文件路径</returns>
		public string GetPhysicalFilePath( string basePath, string fileName )
		{
			string currentDirectory = CurrentDirectory;
			if (string.IsNullOrEmpty( currentDirectory )) currentDirectory = "/";
			// A name starting with "/" ignores the current directory: "/x.txt" under "/a" gives
			// "\x.txt".
			if (fileName.StartsWith( "/" )) currentDirectory = "/";

			return basePath + NormalizeVirtualPath( currentDirectory + "/" + fileName );
		}

		/// <summary>
		/// Current directory of the client session
		/// </summary>
		public string CurrentDirectory { get; set; } = "/";

		/// <summary>
		/// Gets or sets whether the current session can upload files
		/// </summary>
		public bool CanUpload { get; set; } = true;

		/// <summary>
		/// Gets or sets whether the current session can modify or create and delete files or folders
		/// </summary>
		public bool CanEdit { get; set; } = true;


		#endregion

		#region Object Override
		/// <summary>
		/// Ftp Session[{UserName}@{Session}]
		/// </summary>
		/// <returns>Return the current login information string</returns>
		public override string ToString() => $"Ftp Session[{UserName}@{Session}]";
		#endregion
	}
}
