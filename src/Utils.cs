using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using   ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using System.Security;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace SyveTix
{
	/// <summary>
	/// Static helpers: zlib deflate and inflate of files, DES encryption of byte arrays and files,
	/// a reversible letter-rotation text cipher, arithmetic on a 36-symbol cycle of A-Z then 0-9,
	/// registry and XML lookups. The attribute exposes the type to COM clients.
	/// </summary>
	[System.Runtime.InteropServices.ComVisibleAttribute(true)]
	public class Utils
	{
		/// <summary>
		/// Reads the whole input file into memory, deflates it with CompressToBytes and writes the
		/// result over outfile, creating it if needed.
		/// </summary>
		public static void Compress(string rawfile, string outfile)
		{
			FileStream fi = new FileStream(rawfile, FileMode.Open, FileAccess.Read);
	
			// The buffer is sized from the file length and the count is cast to int, so the whole
			// file must fit in one array.
			byte[] rawbytes = new byte[fi.Length];
			fi.Read(rawbytes, 0, (int)fi.Length);
			fi.Close();

			byte[] comprx = Utils.CompressToBytes(rawbytes);
	
			fi = new FileStream(outfile, FileMode.Create, FileAccess.Write);
			fi.Write(comprx, 0, comprx.Length);
			fi.Close();
		}

		/// <summary>
		/// Each digit becomes a letter, '0' to 'A' through '9' to 'J', before WeakEncrypt runs, so
		/// "42" is encrypted as "EC". WeakNumericalDecrypt reverses both steps.
		/// </summary>
		public static string WeakNumericalEncrypt(string plain)
		{
			string rsp = "";
			// map the digits to A-J
			foreach(char c in plain)
				rsp += (char)('A' + (c - '0'));

			return WeakEncrypt(rsp);
		}
		public static string WeakNumericalDecrypt(string enc)
		{
			// Dashes are stripped first, so an encrypted value may be shown split into
			// dash-separated groups and still decode.
			enc = enc.Replace("-", "");
			string rsp = WeakDecrypt(enc);
			string num = "";
			foreach(char c in rsp)
				num += (char)(c - 'A' + '0');

			return num;
		}
			 

		/// <summary>
		/// Output layout: one length letter, one rotation digit, then one character per input
		/// character. Input is uppercased first. Characters from the first '~' onward only pad the
		/// output; WeakDecrypt stops before them.
		/// </summary>
		public static string WeakEncrypt(string plain)
		{
			plain = plain.ToUpper();
			int length = plain.Length;
			if (plain.IndexOf('~') != -1)
				length = plain.IndexOf("~");

			// The letter records how many characters are real: 'A' plus the count before the first
			// '~', or plus the full length. Two real characters give 'C'.
			char rchar = (char)('A' + length);
			string rsp = rchar.ToString();
	
			Random r = new Random();
			// Next(8) yields 0 to 7, so the starting rotation is 1 to 8 and always one digit,
			// which WeakDecrypt reads back from position 1.
			int rot=r.Next(8)+1;
			rsp = rsp +  rot;
			for (int i = 0; i < plain.Length; i++)
			{
				char c = plain[i];
				char wc=c;
				// if the character is a special char, replace it with a random letter
				if (c=='~')
				{
					// Padding becomes a random letter from 'A' to 'T'. The rotation is left
					// unchanged, and decryption never reaches these characters.
					wc = (char)('A'+r.Next(20));
				}
				else
				{
					// A digit d becomes 10 - d, with 0 staying 0, so 3 becomes 7. The output digit
					// then becomes the rotation for the next character.
					if (char.IsNumber(c))
					{
						int t = int.Parse(c.ToString());
						t=10-t;
						if (t==10)
							t=0;
						wc = t.ToString()[0];
						rot=t;
					}
					else
					{
						// A letter moves forward by the current rotation and wraps past 'Z' back
						// to 'A'. Its output position, 0 to 25, becomes the next rotation. Example
						// with rotation 3: "EC" gives 'H' (rotation 7), then 'J', for "C3HJ".
						wc = (char)(c + rot);
						if (wc>'Z')
							wc = (char)(wc-'Z'-1+'A');
						rot = wc-'A';
					}
				}
				rsp  =rsp + wc.ToString();
			}
			return rsp;
		}
		/// <summary>
		/// Inverse of WeakEncrypt. Each step rebuilds the rotation from the encrypted character,
		/// not the decrypted one, exactly as the encryptor set it. Tracing "C3HJ": length 2,
		/// rotation 3, 'H'-3 = 'E', rotation becomes 7, 'J'-7 = 'C', result "EC".
		/// </summary>
		public static string WeakDecrypt(string encrypt)
		{
			// Only the part after the length letter is tested, but the whole string is uppercased
			// when it contains lowercase.
			if (encrypt.Substring(1) != encrypt.Substring(1).ToUpper())
				encrypt = encrypt.ToUpper();
			int length = encrypt[0] - 'A';
			int rot = int.Parse(encrypt[1].ToString());
			encrypt= encrypt.Substring(2, encrypt.Length-2);
			string rsp = string.Empty;
			for(int i = 0; i < encrypt.Length; i++)
			{
				char c = encrypt[i];
				// Stops at the length recorded in the first character, which drops the random '~'
				// padding.
				if (i >= length)
					return rsp;
                
				char wc = c;
				if (char.IsNumber(c))
				{
					int t = 10 - int.Parse(c.ToString());
					if (t==10)
						t=0;
					wc = t.ToString()[0];
					// The rotation becomes the encrypted digit itself, which matches the value the
					// encryptor stored as t.
					rot = int.Parse(c.ToString());
				}
				else
				{
					wc = (char)(c - rot);
					if (wc < 'A')
						wc = (char)(wc+'Z'+1-'A');
					// c - 'A' is the encrypted letter's position, the same value the encryptor
					// kept after shifting.
					rot = c-'A';
				}
				rsp = rsp + wc.ToString();
			}
			return rsp;
		}

		/// <summary>
		/// Subtracts two symbols on the 36-step cycle A..Z,0..9, whose straight indexes run from 65
		/// to 100. 'C' minus 'E' gives 67 - 69 + 65 = 63, which is below 65. Adding 36 gives 99,
		/// which maps to '8'.
		/// </summary>
		public static char SubtractStraightChars(char big, char minus)
		{
			int bigorder = 100;
			int minorder = 'A';
			int diff = bigorder - minorder +1;
			int newasc = GetStraightIndex(big)-GetStraightIndex(minus)+minorder;
			if (newasc<minorder)
				newasc=newasc+diff;
			
			return GetStraightChar(newasc);
		}

		/// <summary>
		/// Adds two symbols on the same cycle. 'Z' plus 'B' gives 90 + 66 - 65 = 91, which is '0'.
		/// The largest sum, 135, needs only the single wrap in GetStraightChar.
		/// </summary>
		public static char AddStraightChars(char one, char two)
		{
			int minorder = 'A';

			int onei = GetStraightIndex(one);
			int twoi = GetStraightIndex(two);

			return GetStraightChar(onei+twoi-minorder);
			
		}

		/// <summary>
		/// Letters keep their character code. Digits are placed right after 'Z', so '0' is 91 and
		/// '9' is 100.
		/// </summary>
		public static int GetStraightIndex(char c)
		{
			int rsp = c;
			if (char.IsNumber(c))
				rsp = 'Z' + int.Parse(c.ToString()) +1;

			return rsp;
		}

		/// <summary>
		/// Inverse of GetStraightIndex. Values above 100 are first pulled back by one 36-step
		/// cycle. 95 becomes the digit 95 - 91 = 4.
		/// </summary>
		public static char GetStraightChar(int num)
		{
			int bigorder = 100;
			int minorder = 'A';
			int diff = bigorder - minorder  +1;
			if (num>bigorder)
				num = num - diff;
			if (num <= 'Z')
				return ((char)num);

			return (num-'Z'-1).ToString()[0];
		}
	

		/// <summary>
		/// Closing the deflater writes the final compressed block. ToArray is read afterwards,
		/// which a MemoryStream still allows after it is closed.
		/// </summary>
		public static byte[] CompressToBytes( byte[] raw )
		{
			MemoryStream bos = new MemoryStream();
			Stream ostream = new DeflaterOutputStream(bos);
			ostream.Write(raw, 0, raw.Length);
			
			ostream.Close();

			return bos.ToArray();
		}
		/// <summary>
		/// Inflates the file into a buffer that can be longer than the data. The out value free is
		/// the count of unused bytes at the end, so callers must use only Length - free bytes.
		/// </summary>
		public static byte[] DecompressToBytes( string compfile, out int free )
		{
			FileStream fii = new FileStream(compfile, FileMode.Open);
	
			Stream io = new InflaterInputStream(fii);
			// The buffer starts at 4096 bytes. Each read fills whatever space remains after cnt.
			free = 1024*4;
			int cnt=0;
			byte[] ba = new byte[free];
			for (;;)
			{
				int btd;
				try
				{
					btd = io.Read(ba, cnt, free);
				}
				catch
				{
					io.Close();
					throw;
				}
				if (btd <= 0)
					break;
				cnt+=btd;
				free = ba.Length - cnt;
				// When the buffer is full it grows fourfold. For 4096 bytes this gives a
				// 16384-byte buffer with cnt 4096 and free 12288, which keeps free equal to Length
				// - cnt.
				if (cnt == ba.Length)
				{
					byte[] tmp = new byte[ba.Length*4];
					ba.CopyTo(tmp,0);
					free = ba.Length*3;
					cnt=ba.Length;
					ba = tmp;
				}
			}

			io.Close();
			try {fii.Close();} catch {} //sometimes the stream is closed

			return ba;
		}

		public static void DeCompRess(string compfile, string outfile)
		{
			int free;
			byte[] ba = Utils.DecompressToBytes(compfile, out free);
			FileStream fio = new FileStream(outfile, FileMode.Create, FileAccess.Write);
			// Only the bytes actually inflated are written. The unused tail of the buffer is left
			// out.
			fio.Write(ba, 0, ba.Length-free);
			fio.Close();
		}

		/// <summary>
		/// Searches the HKLM subkeys for one whose name matches compname, ignoring case, and
		/// returns its RegKey value as text. A missing key or value, or any other error, gives an
		/// empty string.
		/// </summary>
		public static string GetKey(string compname)
		{
			try
			{
				RegistryKey rk1 = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
					"Software\\Syvetix\\Mag.NET\\RegKeys");
				string[] s = rk1.GetSubKeyNames();
				foreach(string ts in s)
					if (string.Compare(ts, compname, true) == 0)
					{
						RegistryKey rk2 = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
							"Software\\Syvetix\\Mag.NET\\RegKeys\\"+ts);
						// The subkey is reopened with its stored name ts, not with compname.
						return rk2.GetValue("RegKey").ToString();
					}
			}
			catch
			{
			}
	
			return string.Empty;
		}

		/// <summary>
		/// Builds a SpecType from the attributes of the first element in the XML file, which is its
		/// root. It returns null if the file has no element.
		/// </summary>
		public static SpecType GetSpecType(string XMLFilename)
		{
			System.Xml.XmlTextReader xsp = new System.Xml.XmlTextReader(new FileStream(XMLFilename, FileMode.Open, FileAccess.Read));
			// A null resolver keeps the reader from loading external resources such as DTDs.
			xsp.XmlResolver = null;
			while(xsp.Read())
			{
				if (xsp.NodeType != System.Xml.XmlNodeType.Element)
					continue;
                
				SpecType st = new SpecType();
				st.description =xsp.GetAttribute("Description");
				st.filename = xsp.GetAttribute("FileName");
				st.formname = xsp.GetAttribute("FormName");
				st.jurisdiction = xsp.GetAttribute("Jurisdiction");
				try
				{
					// A missing or non-numeric SpecId throws. The reader is closed before the
					// exception is rethrown.
					if (xsp.GetAttribute("SpecId")==null)
						throw new Exception("SPECID IS NULL!");
					st.specID = int.Parse(xsp.GetAttribute("SpecId"));
				}
				catch
				{
					xsp.Close();
					throw;
				}
				st.magmediaType = xsp.GetAttribute("MagMediaType");

				xsp.Close();
				return st;
			}
			xsp.Close();
			return null;
	
		}


		public static  byte[]  Encrypt64(string fname, string skey)
		{
			FileStream fi = new FileStream(fname, FileMode.Open);
			byte[] ba = new byte[fi.Length];
			fi.Read(ba, 0, (int)fi.Length);
			fi.Close();

			return EncryptBytes(ba, skey);
			
		}

		/// <summary>
		/// Input is returned unencrypted when it is over 30,000,000 bytes or when skey equals one
		/// fixed value. DecryptBytes applies the same rule, so such data passes through both
		/// unchanged.
		/// </summary>
		public static byte[] EncryptBytes(byte[] ba, string skey)
		{
			if (ba.Length>30000000 || skey=="FTZW937AQ28F57CX") //30 megs is the max
				return ba;
			if (ba == null || ba.Length == 0)
				return ba;

			// skey needs at least 16 characters: the first 8 are the DES key and the next 8 the
			// IV. A shorter key makes Substring throw.
			byte[] desKey = Encoding.ASCII.GetBytes(skey.Substring(0, 8));
            byte[] desIV = Encoding.ASCII.GetBytes(skey.Substring(8, 8));
			MemoryStream ms = new MemoryStream();
			DESCryptoServiceProvider des = new DESCryptoServiceProvider();

			ICryptoTransform desencrypt = des.CreateEncryptor(desKey, desIV);
			CryptoStream cs = new CryptoStream(ms, desencrypt, CryptoStreamMode.Write);
			cs.Write(ba, 0, ba.Length);
			
			// Closing the CryptoStream writes the final padded block. With the provider's default
			// PKCS7 padding, 20 input bytes become 24 and 16 become 24.
			cs.Close();
			ms.Close();
			des.Clear();
            
			return ms.ToArray();
		}
		/// <summary>
		/// Mirror of EncryptBytes with the same size and fixed-key pass-through and the same key
		/// and IV split.
		/// </summary>
		public static byte[] DecryptBytes(byte[] ba, string skey)
		{
			if (ba.Length > 30000000 || skey=="FTZW937AQ28F57CX") //30 megs is the max
				return ba;

			if (ba == null || ba.Length == 0)
				return ba;

			byte[] desKey = Encoding.ASCII.GetBytes(skey.Substring(0, 8));
			byte[] desIV = Encoding.ASCII.GetBytes(skey.Substring(8, 8));
			MemoryStream ms = new MemoryStream();
			DESCryptoServiceProvider des = new DESCryptoServiceProvider();

			ICryptoTransform desdecrypt = des.CreateDecryptor(desKey, desIV);
			CryptoStream cs = new CryptoStream(ms, desdecrypt, CryptoStreamMode.Write);
			cs.Write(ba, 0, ba.Length);
			// Padding is checked when the final block is flushed here, so bad data or a wrong key
			// usually surfaces as an exception from Close.
			cs.Close();
			ms.Close();
			des.Clear();
            
			return ms.ToArray();
		}

		public static void Decrypt64(byte[] bain, string skey, string targ)
		{
			byte[] ba = DecryptBytes(bain, skey);
			FileStream fi = new FileStream(targ, FileMode.Create);
			fi.Write(ba,0 ,ba.Length);
			fi.Close();			
		}
	
		/// <summary>
		/// Files over 50,000,000 bytes, or with the fixed key, are moved to targ without
		/// decryption. Smaller files are decrypted into targ and the source file is left in place.
		/// </summary>
		public static void Decrypt64(string fname, string skey, string targ)
		{
			FileInfo fi = new FileInfo(fname);
			// A file between 30,000,000 and 50,000,000 bytes is not moved. It falls through to
			// DecryptBytes, which returns it unchanged, so it is copied as-is.
			if (fi.Length > 50000000 || skey=="FTZW937AQ28F57CX") //50 megs is the max encrypted
			{
				if (System.IO.File.Exists(targ))
					try
					{
						File.Delete(targ);
					}
					catch{}
				// Because the delete error is ignored, Move throws if targ still exists.
				File.Move(fname, targ);
				return;
			}
			FileStream fis = new FileStream(fname, FileMode.Open);
			byte[] ba = new byte[fis.Length];
			fis.Read(ba, 0, ba.Length);
			fis.Close();
		
			byte[] rsp = DecryptBytes(ba, skey);
			fis = new FileStream(targ, FileMode.Create);
			fis.Write(rsp,0 ,rsp.Length);
			fis.Close();
		}  

		public static byte[] DecryptToBytes(string fname, string skey)
		{
			FileStream fis = new FileStream(fname, FileMode.Open);
			byte [] ba = new byte[fis.Length];
			fis.Read(ba, 0, ba.Length);
			fis.Close();
			
			return DecryptBytes(ba, skey);
		}
	}








	/// <summary>
	/// Describes one spec as read by GetSpecType or rebuilt from a '~'-separated string. Abbrev and
	/// Name split jurisdiction at its first dash.
	/// </summary>
	[Serializable]
	public class SpecType
	{
		public int specID;
		public string jurisdiction;
		public string magmediaType;
		public string filename;
		public string formname;
		public string description;
	
		public SpecType(){}
		public SpecType(string specID, string jurisdiction, string magmediaType, string filename, string formname, string description) 
		{
			this.specID = int.Parse(specID);
			this.jurisdiction = jurisdiction;
			this.magmediaType = magmediaType;
			this.filename = filename;
			this.formname = formname;	
			this.description = description;
		}

		/// <summary>
		/// Expects the order specID~jurisdiction~magmediaType~filename~formname~description. Fewer
		/// than six parts throws, and so does a non-numeric first part.
		/// </summary>
		public SpecType(string longstring)
		{
			string[] ss = longstring.Split('~');

			specID = int.Parse(ss[0]);
			jurisdiction = ss[1];
			magmediaType = ss[2];
			filename = ss[3];
			formname = ss[4];	
			description = ss[5];
		}

		public override string ToString()
		{
			return this.Name + " - " + this.magmediaType;
		}
		
		public string Abbrev
		{
			get
			{
				try
				{
					// For "CA - California" this gives "CA". Without a dash, Substring(0, -1)
					// throws and the whole jurisdiction is returned. A null jurisdiction returns
					// null.
					return jurisdiction.Substring(0, jurisdiction.IndexOf("-")).Trim();
				}
				catch(Exception)
				{
					return jurisdiction;
				}
			}
		}

		public string Name
		{
			get
			{
				try
				{
					// For "CA - California" this gives "California". Without a dash, IndexOf gives
					// -1 and the +1 makes it 0, so the whole trimmed string comes back.
					return jurisdiction.Substring(jurisdiction.IndexOf("-")+1).Trim();
				}
				catch(Exception)
				{
					return jurisdiction;
				}
			}
		}
		
	}

	public class RVInfo
	{
		public int acctpkg;
		public DateTime PurchaseDate;
		public string GSPackage;
		
		public RVInfo(int acctpkg, DateTime PurchaseDate, string GSPackage)
		{
			this.acctpkg = acctpkg;
			this.PurchaseDate = PurchaseDate;
			this.GSPackage = GSPackage;
		}
	}

	/// <summary>
	/// Decodes registration codes keyed by company name. The decoded text holds the date in
	/// characters 0-7 (yyyyMMdd), a three-digit package id in 8-10 and a package character at 11.
	/// </summary>
	public class RegistrationValidator
	{
		/// <summary>
		/// Each of the three getters decodes and validates the code on its own, so an invalid or
		/// expired code throws from the first call.
		/// </summary>
		public RVInfo GetRVInfo(string company, string regcode, int packid)
		{
			return new RVInfo(this.GetAccountingPackage(company, regcode, packid),
			this.GetPurchaseDate(company, regcode, packid),
			this.GetSyvetixPackage(company, regcode, packid));
		}
		/// <summary>
		/// Holds the 36 symbols by value: A-Z at 0-25, then 0-9 at 26-35. The constructor must fill
		/// it before any encode or decode.
		/// </summary>
		private char[] AlphaNumArray = new char[36];
		public RegistrationValidator()
		{
			this.LoadAlphaNumTable();
		}

		/// <summary>
		/// Runs the same checks as the getters but logs each step to authlog.txt in the working
		/// directory. The file is overwritten on each call, and any exception is logged and then
		/// rethrown.
		/// </summary>
		public void Validate(string company, string regCode, int packageid)
		{	
            StreamWriter sr = new StreamWriter("authlog.txt");
			// The decode key is the company name with apostrophes doubled and spaces trimmed.
			// Encoding must use the same form or the checksum fails.
			company = company.Replace( "'", "''" );
			company = company.Trim();
			regCode = regCode.Trim();
			sr.WriteLine("param comp: " + company);
			sr.WriteLine("param regcode length: " + regCode.Length);
			sr.WriteLine("param packid: " + packageid);
			try
			{
				string unencoded = this.DecodeString(regCode, company);
				sr.WriteLine("decoded: " + unencoded);
				sr.WriteLine("8,3: " + unencoded.Substring(8,3));
				// A decoded package id of 212 skips the comparison. Otherwise it must equal
				// packageid, unless the caller passes -69.
				if ( Convert.ToInt32(unencoded.Substring(8,3)) != 212 )
				{

					sr.WriteLine("converted packid:" + int.Parse(unencoded.Substring(8,3)));
					if ( Convert.ToInt32(unencoded.Substring(8,3)) != packageid && packageid != -69 )
						throw new SecurityException("The accounting package that you are trying to use does not " +
							"match your registration code.");
				}

				sr.WriteLine("0-4:" + unencoded.Substring(0,4));
				sr.WriteLine("4-2:" + unencoded.Substring(4,2));
				sr.WriteLine("6-2:" + unencoded.Substring(6,2));
				DateTime gr = new DateTime(Convert.ToInt32(unencoded.Substring(0,4)),	
					Convert.ToInt32(unencoded.Substring(4,2)),	
					Convert.ToInt32(unencoded.Substring(6,2)) );
				sr.WriteLine("date: " + gr.ToString());
				// The code stays valid until one year after its encoded date and throws once that
				// moment is earlier than now.
				gr = gr.AddYears(1);
				if ( gr < DateTime.Now ) 
					throw new SecurityException("Your registration code expired on " + 
						gr.ToShortDateString() + ".");
			}
			catch(SecurityException se)
			{
				sr.WriteLine(se.Message);
				sr.WriteLine(se.StackTrace);
				sr.Close();
				throw;
			}
			catch(Exception e)
			{
				sr.WriteLine(e.Message);
				sr.WriteLine(e.StackTrace);
				sr.Close();
				throw;
			}
			sr.WriteLine("Finished.");
			sr.Close();
		}

		public int GetAccountingPackage(string company, string regCode, int packageid)
		{	
			company = company.Replace( "'", "''" );
			company = company.Trim();
			regCode = regCode.Trim();
			string unencoded = this.DecodeString(regCode, company);

			if ( Convert.ToInt32(unencoded.Substring(8,3)) != 212 )
				if ( Convert.ToInt32(unencoded.Substring(8,3)) != packageid && packageid != -69 )
					throw new SecurityException("The accounting package that you are trying to use does not " +
						"match your registration code.");
			
			DateTime gr = new DateTime(Convert.ToInt32(unencoded.Substring(0,4)),	
				Convert.ToInt32(unencoded.Substring(4,2)),	Convert.ToInt32(unencoded.Substring(6,2)) );
			
			gr = gr.AddYears(1);
			if ( gr < DateTime.Now ) 
				throw new SecurityException("Your registration code has expired on " 
					+ gr.ToShortDateString() + ".");
		

			// Returns the package id from the code, not the packageid argument, which matters when
			// 212 or -69 bypassed the comparison.
			return Convert.ToInt32(unencoded.Substring(8,3));
			
		}

		public DateTime GetPurchaseDate(string company, string regCode, int packageid)
		{
			company = company.Replace( "'", "''" );
			company = company.Trim();
			regCode = regCode.Trim();
			string unencoded = this.DecodeString(regCode, company);

			if ( Convert.ToInt32(unencoded.Substring(8,3)) != 212 )
				if ( Convert.ToInt32(unencoded.Substring(8,3)) != packageid && packageid != -69 )
					throw new SecurityException("The accounting package that you are trying to use does not " +
						"match your registration code.");
			
			DateTime gr = new DateTime(Convert.ToInt32(unencoded.Substring(0,4)),	
				Convert.ToInt32(unencoded.Substring(4,2)),	Convert.ToInt32(unencoded.Substring(6,2)) );
		

			gr = gr.AddYears(1);
			if ( gr < DateTime.Now ) 
				throw new SecurityException("Your registration code has expired on " 
					+ gr.ToShortDateString() + ".");

			// The date is rebuilt without the added year, so this returns the encoded registration
			// date itself.
			return new DateTime(Convert.ToInt32(unencoded.Substring(0,4)),	
				Convert.ToInt32(unencoded.Substring(4,2)),	Convert.ToInt32(unencoded.Substring(6,2)) );
		}

		public string GetSyvetixPackage(string company, string regCode, int packageid)
		{
			company = company.Replace( "'", "''" );
			company = company.Trim();
			regCode = regCode.Trim();
			string unencoded = this.DecodeString(regCode, company);

			if ( Convert.ToInt32(unencoded.Substring(8,3)) != 212 )
				if ( Convert.ToInt32(unencoded.Substring(8,3)) != packageid && packageid != -69 )
					throw new SecurityException("The accounting package that you are trying to use does not " +
						"match your registration code.");
			
			DateTime gr = new DateTime(Convert.ToInt32(unencoded.Substring(0,4)),	
				Convert.ToInt32(unencoded.Substring(4,2)),	Convert.ToInt32(unencoded.Substring(6,2)) );
			
			gr = gr.AddYears(1);
			if ( gr < DateTime.Now ) 
				throw new SecurityException("Your registration code has expired on " 
					+ gr.ToShortDateString() + ".");


			// EncodeString always writes 'M' at this position. Other values come only from codes
			// made some other way.
			return unencoded.Substring(11,1);
			
		}

				
		/// <summary>
		/// EncodeString
		///		Encodes the registration information, requires the company name 
		/// </summary>
		/// <param name="regDate">Registration Date</param>
		/// <param name="packID">SyveTix Package ID</param>
		/// <param name="key">Company Name</param>
		public string EncodeString(DateTime regDate, int packID, string key)
		{	//Sets in encoded info.
			// The plain text is always 13 characters: eight date digits, a three-digit package id
			// and "MK".
			string unencoded =  regDate.ToString("yyyyMMdd") + packID.ToString().PadLeft(3, '0') + "MK";
			//Gets total numeric values of all chars.
			int total = this.TotalAlphaNum(unencoded);
			//Jumbles letters
			int stringLength = unencoded.Length;
			// The sum of those 13 ASCII codes lies between 680 and 779. It is therefore always
			// three digits, which DecodeString relies on when it splits off the last three.
			int moveTo = total%stringLength;
			// This rotates right by moveTo. With moveTo 3, "ABCDEFGHIJKLM" becomes
			// "KLMABCDEFGHIJ". DecodeString rotates back using the same total.
			unencoded = unencoded.Substring(stringLength - moveTo) + unencoded;
			unencoded = unencoded.Substring(0,stringLength);
			//Adds the key value to the encoded string.
			string addCode = unencoded + total.ToString().PadLeft(3, '0');

			//makes key as long as encoded string
			if ( key.Length == 0 )
				key = " ";
			// Doubling repeats the key until it covers all 16 characters. An empty key became a
			// single space first.
			while ( key.Length < addCode.Length)
				key += key;
			//Gets character array of key.
			byte[] carray = System.Text.Encoding.ASCII.GetBytes(key);
			//Creates string of encoded AlphaNumeric characters.
			string finalstring = "";
			for ( int i = 0; i < addCode.Length; i++ )
			{
				char c = addCode[i];
				int num = this.NumberFromAlphaNum(c);
				// The key byte shifts the symbol index. Adding 3600, a multiple of 36, leaves the
				// result mod 36 unchanged. For '2' (index 28) with key 'A' (65): 3693 % 36 = 21,
				// which is 'V'.
				int addition = carray[i] + num + 3600;
				int modulus = addition%36;
				char xc = this.AlphaNumFromNumber(modulus);
				finalstring += xc.ToString();
			}

			return finalstring;
		}
			 
        
		/// <summary>
		/// DecodeString
		///		Decodes string passed, requires key also.
		/// </summary>
		public string DecodeString(string encoded, string key)
		{	
			//makes key as long as encoded string
			if ( key.Length == 0 )
				key = " ";
			// This must match the stretching in EncodeString, since characters are paired with key
			// bytes by position.
			while ( key.Length < encoded.Length )
				key += key;

			//Gets char array of key.
			byte[] carray  = System.Text.Encoding.ASCII.GetBytes(key);
			for(int i = 0; i < encoded.Length; i++)
			{
				// Reverses the key shift. The 3600 keeps the value positive before the modulo,
				// because a key byte is never more than 255. 'V' (21) with key 'A': (21 - 65 +
				// 3600) % 36 = 28, which is '2'. Lowercase codes throw here.
				encoded = encoded.Substring( 0, i ) + this.AlphaNumFromNumber( 
					(this.NumberFromAlphaNum(encoded[i]) - carray[i] + 3600) % 36 ) 
					+ encoded.Substring( i+1 );
			}
			//Pulls off the check digits
			int check = 0;
			try
			{
				// A non-numeric check, or a code shorter than three characters, is turned into a
				// SecurityException.
				check = Convert.ToInt32( encoded.Substring( encoded.Length - 3) );
			}
			catch(Exception )
			{
				throw new SecurityException("Invalid registration info.  Please check your company name and registration key.");
			}
			encoded = encoded.Substring( 0, encoded.Length - 3 );
			//Unjumbles the string
			int stringLength = encoded.Length;
			// This rotates left by check % length, undoing the right rotation in EncodeString.
			// "KLMABCDEFGHIJ" with 3 becomes "ABCDEFGHIJKLM".
			encoded = encoded.Substring(check%stringLength) + encoded;
			encoded = encoded.Substring(0,stringLength);
			//test if the string has a valid checksum.
			if ( this.TotalAlphaNum(encoded) != check )
				throw new SecurityException("Invalid registration info, the check digit is not correct.");
			

			return encoded;
		}

		/// <summary>
		/// Gets a char representation of the number passed.
		/// </summary>
		/// <param name="number">Number to get char representation of.</param>
		/// <returns>Char Representation.</returns>
		private char AlphaNumFromNumber(int number)
		{
			// Negative values would fail on the array index. Callers only pass results of % 36 on
			// positive sums.
			if (number > 35)
				throw new SecurityException("Invalid number conversion.");
			return this.AlphaNumArray[number];
		}

		/// <summary>
		/// Gets number representation of the char passed.
		/// </summary>
		/// <param name="alphanum">Char to get number of.</param>
		private int NumberFromAlphaNum(char alphanum)
		{
			// Characters outside A-Z and 0-9 throw, including lowercase letters and dashes.
			for(int i=0; i<this.AlphaNumArray.Length ; i++)
			{
				if ( AlphaNumArray[i] == alphanum )
					return i;
			}
			throw new SecurityException("There is an invalid character in the registration code.");
		}

		/// <summary>
		/// Totals the numeric value of the string passed.
		/// </summary>
		private int TotalAlphaNum(string alphanum)
		{
			// Sums ASCII byte values, so "MK" adds 77 + 75.
			int total = 0;
			byte[] array = System.Text.Encoding.ASCII.GetBytes(alphanum);
			for ( int i = 0; i < array.Length; i++)
				total += (int)array[i];
			return total;
		}
	

		/// <summary>
		/// Used to Load Alpha Numeric Character Array
		/// </summary>
		private void LoadAlphaNumTable()
		{	//Adds A-Z & 0-9 to an array.
			// The order matches the straight-index cycle in Utils: letters first, then digits.
			int index = 0;
			for ( char c = 'A'; c <= 'Z'; c++, index++ )
				AlphaNumArray[index] = c;
			for ( char c = '0'; c <= '9'; c++, index++ )
				AlphaNumArray[index] = c;
		}
	}
	public delegate void ProgressDelegate(string phase, long ticks, long total);
}
