using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace VOEvent
{
	/// <summary>
	///  Implements XML signing / verification using the command-line version of GnuPG (gpg).
	/// </summary>
	public class XmlSignatures
	{
		private string c_gpgPath;		// full path to gpg, if needed, else just "gpg"
		private string c_gpgKeyringPath;
		private string c_keyId;  // for signing
		private string c_passPhrase;
		private string c_signerKeyId;
		private string c_signerIvorn;
		private string c_signerKeyType;
		private List<string> c_signerUserIdList;
		private List<string> c_signerIvornList;
		private List<string> c_countersignerUserIdList;
		private List<string> c_countersignerIvornList;
		
		private DateTime c_sigDate;
		
		/// <summary>
		/// In a signed document the armor's dashes are written as "^", so these are the encoded
		/// armor lines.
		/// </summary>
		public static bool SignaturePresent(string xml)
		{
			return xml.Contains("^^^^^BEGIN PGP SIGNATURE^^^^^") && xml.Contains("^^^^^END PGP SIGNATURE^^^^^");
		}

		// ----------
		// Constructor
		// ----------

		public XmlSignatures(string keyId, string passPhrase)
		{
			c_gpgPath = "gpg";	// assumes gpg is in path
			c_gpgKeyringPath = "";
			c_keyId = keyId;
			c_passPhrase = passPhrase;
			
			c_signerKeyId = "";
			c_signerIvorn = "";
			c_signerKeyType = "";
			c_signerUserIdList = null;
			c_signerIvornList = null;
			c_countersignerUserIdList = null;
			c_countersignerIvornList = null;
			
			c_sigDate = DateTime.MinValue;
		}
		
		public string GnuPgPath
		{
			get { return c_gpgPath; }
			set { c_gpgPath = value; }
		}
		
		public string GnuPgKeyringPath
		{
			get { return c_gpgKeyringPath; }
			set { c_gpgKeyringPath = value; }
		}
		
		/// <summary>
		/// True only if gpg at GnuPgPath starts and exits 0 for --version; the keyring path is not
		/// used here.
		/// </summary>
		public bool Available
		{
			get
			{
				Process prog = new Process();
				prog.StartInfo.FileName = c_gpgPath;
				prog.StartInfo.Arguments = "--version";
				prog.StartInfo.RedirectStandardOutput = true;
				prog.StartInfo.UseShellExecute = false;
				prog.StartInfo.CreateNoWindow = true;
				try { prog.Start(); }
				catch (Exception) {
					try { prog.Close(); } catch(Exception) {}
					return false;
				}
				
				prog.WaitForExit();
				if(prog.ExitCode != 0)
				{
					try { prog.Close(); } catch(Exception) {}
					return false;
				}
				
				try { prog.Close(); } catch(Exception) {}
				return true;
			}
		}
		
		public string SignerKeyId
		{
			get { return c_signerKeyId; }
		}
		
		public string SignerKeyType
		{
			get { return c_signerKeyType; }
		}

		public string SignerIvorn
		{
			get { return c_signerIvorn; }
		}

		/// <summary>
		/// The lists are null until the first Verify, which gives each call new lists.
		/// </summary>
		public List<string> SignerUserIdList
		{
			get { return c_signerUserIdList; }
		}

		public List<string> SignerIvornList
		{
			get { return c_signerIvornList; }
		}
		
		public List<string> CountersignerUserIdList
		{
			get { return c_countersignerUserIdList; }
		}

		public List<string> CountersignerIvornList
		{
			get { return c_countersignerIvornList; }
		}
		
		public string Sign(string xml)
		{
			xml = xml.Trim();

			// Get exactly what needs signing...

			string msg = getSignedMaterial(xml);
			
			// Sign the message by passing it to GnuPG via the command line, the passphrase
			// ahead of it on standard input, where no other process can read it...

			string sig;
			// Escape order matters: "^" first, then "-" to "^", so no "^" standing for "-" gets
			// escaped.
			sig = ExecGpg("--batch --local-user " + QuoteArgument(c_keyId) + " --passphrase-fd 0 --detach-sign --armor --no-tty", c_passPhrase + "\n" + msg, null);

			// Signature version replaces "^" with "\^"...

			sig = Regex.Replace(sig, @"\^", @"\^", RegexOptions.Multiline);

			// Signature version replaces "-" with "^"...

			sig = Regex.Replace(sig, @"\-", @"^", RegexOptions.Multiline);

			// The signed document consists of the unmodified XML followed by an XML comment that
			// holds the ASCII-armored detached OpenPGP signature, in which every "^" is written as
			// "\^" and every "-" as "^".  The signature covers the XML declaration followed by the
			// VOEvent or Transport element.

			string signedXml = xml + "\n<!--\n" + sig + "-->\n";
			
			return signedXml;
		}
		
		/// <summary>
		/// A signature gpg rejects makes it exit non-zero, so ExecGpg throws.
		/// </summary>
		public string Verify(string xml, bool includeSigResult)
		{
			// Clear all variables that may have previously been set...

			c_signerKeyId = "";
			c_signerIvorn = "";
			c_signerKeyType = "";
			c_signerUserIdList = new List<string>();
			c_signerIvornList = new List<string>();
			c_countersignerUserIdList = new List<string>();
			c_countersignerIvornList = new List<string>();
			c_sigDate = DateTime.MinValue;
			
			xml = xml.Trim();
			
			if (! SignaturePresent(xml))
				return xml;
			
			// Get exactly what needs verifying...

			string msg = getSignedMaterial(xml);

			// Get the encoded signature block...

			Match m = Regex.Match(xml, @"^\^\^\^\^\^BEGIN PGP SIGNATURE\^\^\^\^\^[\s\S]*\^\^\^\^\^END PGP SIGNATURE\^\^\^\^\^\s*",
			                      RegexOptions.Multiline);
			// Multiline lets BEGIN start any line, as Sign writes it; the greedy match runs to the
			// last END marker.
			string sig = m.Groups[0].Value;

			// Encoded signature version replaces "^" with "-"...

			sig = Regex.Replace(sig, @"([^\\])\^", @"$1-", RegexOptions.Multiline);
			// Replace these tricky sequences twice...
			sig = Regex.Replace(sig, @"([^\\])\^", @"$1-", RegexOptions.Multiline);
			// Each pass above consumes the character before a "^", so it turns every other one in
			// a run: "^^^^^" at the start becomes "^-^-^", then "^----"; this pass takes the
			// leading "^".
			sig = Regex.Replace(sig, @"^\^", @"-", RegexOptions.Multiline);

			// Encoded signature version replaces "\^" with "^"...

			sig = Regex.Replace(sig, @"\\\^", @"^", RegexOptions.Multiline);

			// Write the decoded signature to a temporary file...

			string signatureFilePath = Path.GetTempPath() + Guid.NewGuid().ToString() + ".asc";
			// ExecGpg gets this path as auxFilePath and deletes the file once its pipe I/O with
			// gpg ends.
			File.WriteAllText(signatureFilePath, sig);

			// Verify the message by passing it and the signature to GnuPG command line...

			string gpgOutput = ExecGpg("--verify \"" + signatureFilePath + "\" - ", msg, signatureFilePath);

			// Strip the gpg prefixes...

			gpgOutput = Regex.Replace(gpgOutput, @"gpg: ", "");

			// Collect key pieces of information...

			m = Regex.Match(gpgOutput, "(Signature made (.*) using (.+) key ID ([0-9A-F]+)).*(Good signature from \"(.+)\")", RegexOptions.Singleline);

			// Parse date...

			try
			{
				// The text is cut after the first AM/PM designator of the current culture; any
				// failure, including no match above, leaves MinValue.
				DateTimeFormatInfo info = DateTimeFormatInfo.CurrentInfo;
				string am = info.AMDesignator;
				string pm = info.PMDesignator;
				string s1 = m.Groups[2].Value;
				string s2 = Regex.Replace(s1, @"(.*? (" + am + "|" + pm + ")).*", "$1");
				
				c_sigDate = DateTime.Parse(s2);
			}
			catch (Exception)
			{
				c_sigDate = DateTime.MinValue;
			}

			// Which type of key was used to sign (RSA, DSA, etc)...

			c_signerKeyType = m.Groups[3].Value;

			// Key ID of signature...

			c_signerKeyId = m.Groups[4].Value;

			// Get all user ids/ivorns that are associated with the key used for signing...

			string[] token = m.Groups[6].Value.Split(new Char[] { '"' });
			
			// Group 6 spans the first to the last quote, so user ids sit at even indices: `a x"
			// aka "b` splits into "a x", " aka ", "b".
			c_signerIvorn = GetIvorn(token[0]);

			for (int i = 0; i < token.Length; i += 2)
			{
				c_signerUserIdList.Add(token[i]);
				c_signerIvornList.Add(GetIvorn(token[i]));
			}
			
			// optional...
			if (includeSigResult)
			{
				// Make a list of the key pieces of information...

				string good = m.Groups[1].Value;
				string user = m.Groups[5].Value;
				
				// Insert the verification result as a comment after the XML declaration...

				m = Regex.Match(xml, "(<\\?xml.*?>)");
				string xmlDecl = m.Groups[1].Value;
				// With no declaration xmlDecl is empty, and string.Replace throws.
				xml = xml.Replace(xmlDecl, xmlDecl + "\r\n<!--\r\n" + good + "\r\n" + user + "-->");
			}
			
			// Remove the signature comment...
			
			xml = Regex.Replace(xml, "<!--" + @"\s*\^\^\^\^\^BEGIN PGP.*?SIGNATURE\^\^\^\^\^\s*" + "-->" + @"\s*",
			                    "", RegexOptions.Singleline);
			xml = xml.Trim() + "\r\n";
			
			// Get all countersigners' user ids/ivorns...

			gpgOutput = ExecGpg("--list-sigs " + c_signerKeyId, "", null);

			string[] gpgOutputLines = Regex.Split(gpgOutput, "\n");

			for (int i = 0; i < gpgOutputLines.Length; i++)
				if (gpgOutputLines[i].StartsWith("sig"))
				{
					// Text from column 34 on is read as a user id; a shorter sig line throws.
					string s1 = gpgOutputLines[i].Substring(34);
					if (s1 != c_signerUserIdList[0])
					{
						c_countersignerUserIdList.Add(s1);
						c_countersignerIvornList.Add(GetIvorn(s1));
					}
				}
			
			return xml;
		}

		/// <summary>
		/// Sign and Verify share this, so the appended signature comment lies outside the signed
		/// text. The closing tag must repeat the opening prefix and name; no match gives an empty
		/// string.
		/// </summary>
		private string getSignedMaterial(string msg)
		{
			// Capture the XML declaration and the VOEvent or Transport element...
			
			Match m = Regex.Match(msg, @"(<\?xml.*?>).*?(<(\S*)(VOEvent|Transport)[^>]*>.*?</(\3)(\4)>)", RegexOptions.Singleline);
			
			return m.Groups[1].Value + m.Groups[2].Value;
		}
		
		private string GetIvorn(string uid)
		{
			string[] t = uid.Split(new Char[] { ' ' });
			
			return t[0];
		}

		/// <summary>
		/// Backslashes before a quote are doubled and the quote escaped, and trailing ones doubled:
		/// a\"b becomes "a\\\"b", x\ becomes "x\\".
		/// </summary>
		private static string QuoteArgument(string arg)
		{
			if (arg == null)
				arg = "";
			string s = Regex.Replace(arg, @"(\\*)""", @"$1$1\""");
			s = Regex.Replace(s, @"(\\+)$", @"$1$1");
			return "\"" + s + "\"";
		}
		
		/// <summary>
		/// Throws if gpg can't start, the pipes fail or it exits non-zero. Returns stdout, or
		/// stderr when stdout is empty, as with --verify.
		/// </summary>
		private string ExecGpg(string cmdLine, string forStdIn, string auxFilePath)
		{
			Process prog = new Process();
			prog.StartInfo.FileName = c_gpgPath;
			if (c_gpgKeyringPath != "")
				prog.StartInfo.Arguments = "--homedir \"" + c_gpgKeyringPath + "\" ";
			else
				prog.StartInfo.Arguments = "";
			prog.StartInfo.Arguments += cmdLine;
			prog.StartInfo.UseShellExecute = false;
			prog.StartInfo.CreateNoWindow = true;
			prog.StartInfo.RedirectStandardInput = true;
			prog.StartInfo.RedirectStandardOutput = true;
			prog.StartInfo.RedirectStandardError = true;
			
			try { prog.Start(); }
			catch (Exception)
			{
				throw new ApplicationException("Failed to start GPG. Is it installed on your system? Is it in your PATH?");
			}

			string sout_text;
			string serr_text;
			int exit;

			try {

				StreamWriter sin = prog.StandardInput;
				sin.AutoFlush = true;
				StreamReader sout = prog.StandardOutput;
				StreamReader serr = prog.StandardError;

				// Write the data to the .NET StreamWriter...

				sin.Write(forStdIn);

				// Close the .NET StreamWriter...

				sin.Close();

				// Read the output and wait for the application to terminate...

				sout_text = sout.ReadToEnd();
				serr_text = serr.ReadToEnd();
				prog.WaitForExit();

				// Close the .NET StreamReader's (stdout & stderr)...

				sout.Close();
				serr.Close();

				// Collect exit value...

				exit = prog.ExitCode;
				
			}

			catch (Exception ex) {
				throw new ApplicationException("Pipe I/O to GPG failed: " + ex.Message);
			}

			finally {
				if (auxFilePath != null && File.Exists(auxFilePath))
					File.Delete(auxFilePath);
				try { prog.Close(); } catch(Exception) {}
			}

			if (exit != 0)
				throw new ApplicationException(sout_text + (sout_text != "" ? " " : "") + serr_text);

			return sout_text != "" ? sout_text : serr_text;
		}
	}
}
