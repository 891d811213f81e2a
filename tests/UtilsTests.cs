/*
 * xUnit tests that pin the behaviour of the Utils helpers (compression, the letter-and-digit
 * ciphers, straight-char arithmetic, registry key lookup, spec parsing, keyed encryption) and of
 * RegistrationValidator. Most tests make temporary files through TempFile and check that output
 * decodes back to the input. The registry test writes under HKLM and removes what it added. The
 * validator tests encode with a fixed past date, so every validation or lookup of such a code is
 * expected to fail. They also read authlog.txt from the working directory.
 */
using System;
using System.IO;
using System.Security;
using Microsoft.Win32;
using SyveTix;
using Xunit;

namespace SyveTix.Tests
{
	public class UtilsTests
	{
		private static string TempFile(byte[] content)
		{
			string f = Path.GetTempFileName();
			File.WriteAllBytes(f, content);
			return f;
		}

		[Fact]
		public void CompressedFileBiggerThanTheStartBufferIsRestoredWhole()
		{
			byte[] raw = new byte[20000];
			// The fixed seed makes the 20000 random bytes the same on every run.
			new Random(7).NextBytes(raw);
			string rawfile = TempFile(raw), comp = Path.GetTempFileName(), back = Path.GetTempFileName();

			Utils.Compress(rawfile, comp);
			Utils.DeCompRess(comp, back);

			Assert.NotEqual(raw.Length, new FileInfo(comp).Length);
			Assert.Equal(raw, File.ReadAllBytes(back));
		}

		[Fact]
		public void WeakCipherRoundTripsLettersAndDigitsUpToTheFirstTilde()
		{
			// Each of the twenty passes must give the same decrypted results.
			for (int i = 0; i < 20; i++)
			{
				Assert.Equal("ABC123XYZ", Utils.WeakDecrypt(Utils.WeakEncrypt("ABC123XYZ")));
				// Lower-case input comes back upper-case.
				Assert.Equal("ZZZZ", Utils.WeakDecrypt(Utils.WeakEncrypt("zzzz")));
				// Everything from the first tilde on is dropped.
				Assert.Equal("AB1", Utils.WeakDecrypt(Utils.WeakEncrypt("AB1~XYZ")));
				Assert.Equal("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789ABCD", Utils.WeakDecrypt(Utils.WeakEncrypt("ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789ABCD")));
			}
		}

		[Fact]
		public void WeakNumericalCipherRoundTripsDigitsIgnoringDashes()
		{
			string code = Utils.WeakNumericalEncrypt("0123456789");
			// Inserts dashes after the fourth and eighth characters; decryption must skip them and
			// still return all ten digits.
			code = code.Substring(0, 4) + "-" + code.Substring(4, 4) + "-" + code.Substring(8);

			Assert.Equal("0123456789", Utils.WeakNumericalDecrypt(code));
		}

		[Fact]
		public void StraightCharsFollowAThenZThenZeroToNine()
		{
			// 'A' acts as zero, so adding 'B' moves one step: 'B' becomes 'C'.
			Assert.Equal('C', Utils.AddStraightChars('B', 'B'));
			// One step past '9' wraps to 'A', and subtracting one step from 'A' wraps back to '9'.
			Assert.Equal('A', Utils.AddStraightChars('9', 'B'));
			Assert.Equal('9', Utils.SubtractStraightChars('A', 'B'));
			Assert.Equal(100, Utils.GetStraightIndex('9'));

			string all = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
			foreach (char a in all)
			{
				Assert.Equal(a, Utils.GetStraightChar(Utils.GetStraightIndex(a)));
				Assert.Equal(a, Utils.AddStraightChars('A', a));
				foreach (char b in all)
					Assert.Equal(a, Utils.SubtractStraightChars(Utils.AddStraightChars(a, b), b));
			}
		}

		[Fact]
		public void GetKeyReadsTheRegKeyOfACompanyWhateverItsCase()
		{
			string regkeys = "Software\\Syvetix\\Mag.NET\\RegKeys";
			bool existed = Registry.LocalMachine.OpenSubKey("Software\\Syvetix") != null;
			try
			{
				// CreateSubKey also creates any missing parent keys, which the finally block
				// relies on when it deletes the whole Syvetix tree.
				Registry.LocalMachine.CreateSubKey(regkeys + "\\Acme Test Corp").SetValue("RegKey", "KEY123");

				Assert.Equal("KEY123", Utils.GetKey("Acme Test Corp"));
				// A company with no key yields an empty string, not an exception.
				Assert.Equal("", Utils.GetKey("No Such Test Corp"));
			}
			finally
			{
				// If the Syvetix key existed before the test, only the company key added here is
				// removed; otherwise the whole tree the test created is deleted.
				if (existed)
					Registry.LocalMachine.DeleteSubKeyTree(regkeys + "\\Acme Test Corp");
				else
					Registry.LocalMachine.DeleteSubKeyTree("Software\\Syvetix");
			}
		}

		[Fact]
		public void SpecTypeIsReadFromAFilingSpecAndFromItsString()
		{
			string xml = TempFile(System.Text.Encoding.ASCII.GetBytes(
				"<Spec SpecId=\"12\" Jurisdiction=\"CA - California\" MagMediaType=\"W2\" FileName=\"ca.xml\" FormName=\"DE6\" Description=\"Wages\"/>"));
			SpecType st = Utils.GetSpecType(xml);

			Assert.Equal(12, st.specID);
			// Abbrev is the part of Jurisdiction before " - ", and ToString joins the part after
			// it with MagMediaType.
			Assert.Equal("CA", st.Abbrev);
			Assert.Equal("California - W2", st.ToString());
			Assert.Equal("DE6", st.formname);
			// Tilde-separated fields in this order: spec id, jurisdiction, media type, file name,
			// form name, description.
			st = new SpecType("3~Federal~EFW2~f.xml~W2~Wages");
			Assert.Equal("Wages", st.description);
			// With no " - " in the jurisdiction, Abbrev and Name are both the whole value.
			Assert.Equal("Federal", st.Abbrev);
			Assert.Equal("Federal", st.Name);

			string nospec = TempFile(System.Text.Encoding.ASCII.GetBytes("<Spec Jurisdiction=\"CA\"/>"));
			// A spec without SpecId must throw exactly Exception, since Assert.Throws rejects
			// subclasses.
			Assert.Throws<Exception>(() => Utils.GetSpecType(nospec));
		}

		[Fact]
		public void DesEncryptedFilesAndBytesDecryptBack()
		{
			string key = "ABCDEFGH12345678";
			byte[] raw = System.Text.Encoding.ASCII.GetBytes("payroll data for the filing");
			string rawfile = TempFile(raw);

			byte[] enc = Utils.Encrypt64(rawfile, key);
			Assert.NotEqual(raw, enc);
			Assert.Equal(raw, Utils.DecryptBytes(enc, key));

			string targ = Path.GetTempFileName(), encfile = TempFile(enc);
			// Decrypt64 takes either the encrypted bytes or the path of a file holding them.
			Utils.Decrypt64(enc, key, targ);
			Assert.Equal(raw, File.ReadAllBytes(targ));
			Assert.Equal(raw, Utils.DecryptToBytes(encfile, key));
			Utils.Decrypt64(encfile, key, targ);
			Assert.Equal(raw, File.ReadAllBytes(targ));
		}

		[Fact]
		public void PassThroughKeyLeavesDataAsItIs()
		{
			string key = "FTZW937AQ28F57CX";
			byte[] raw = System.Text.Encoding.ASCII.GetBytes("plain");
			string rawfile = TempFile(raw), targ = Path.GetTempFileName();

			// With this key, encryption, decryption and file decryption all return the input
			// unchanged.
			Assert.Equal(raw, Utils.EncryptBytes(raw, key));
			Assert.Equal(raw, Utils.DecryptBytes(raw, key));
			Utils.Decrypt64(rawfile, key, targ);
			Assert.Equal(raw, File.ReadAllBytes(targ));
		}
	}

	public class RegistrationValidatorTests
	{
		private RegistrationValidator rv = new RegistrationValidator();
		/// <summary>
		/// The code is encoded with this date, and the validator reports such a code as expired.
		/// </summary>
		private static DateTime pastDate = new DateTime(2020, 1, 15);

		[Fact]
		public void EncodedRegistrationDecodesOnlyForItsCompanyAndUnchanged()
		{
			string code = rv.EncodeString(pastDate, 5, "Acme Corp");
			// The decoded form starts with the date as yyyyMMdd and the package padded to three
			// digits.
			Assert.Equal("20200115005MK", rv.DecodeString(code, "Acme Corp"));

			// Swaps the fourth character for 'A' or 'B', whichever differs, so the code is always
			// altered.
			string changed = code.Substring(0, 3) + (code[3] == 'A' ? 'B' : 'A') + code.Substring(4);
			Assert.Throws<SecurityException>(() => rv.DecodeString(changed, "Acme Corp"));
			Assert.Throws<SecurityException>(() => rv.DecodeString(code, "Other Corp"));
		}

		[Fact]
		public void ValidateRefusesAnExpiredCodeOrAnotherPackageEvenAfterARefusedCode()
		{
			string code = rv.EncodeString(pastDate, 5, "Acme Corp");

			Assert.Throws<SecurityException>(() => rv.Validate("Other Corp", code, 5));
			SecurityException se = Assert.Throws<SecurityException>(() => rv.Validate("Acme Corp", code, 5));
			Assert.Contains("expired on", se.Message);
			// Validate appends the company it was given and the refusal reason to authlog.txt.
			Assert.Contains("param comp: Acme Corp", File.ReadAllText("authlog.txt"));
			Assert.Contains("expired on", File.ReadAllText("authlog.txt"));

			// A wrong package number is refused with a mismatch message, even after the same code
			// was already refused as expired.
			se = Assert.Throws<SecurityException>(() => rv.Validate("Acme Corp", code, 7));
			Assert.Contains("does not match", se.Message);
		}

		[Fact]
		public void LookupsOfAnExpiredCodeAreRefused()
		{
			string code = rv.EncodeString(pastDate, 5, "Acme Corp");

			Assert.Contains("expired", Assert.Throws<SecurityException>(() => rv.GetAccountingPackage("Acme Corp", code, 5)).Message);
			Assert.Contains("expired", Assert.Throws<SecurityException>(() => rv.GetPurchaseDate("Acme Corp", code, 5)).Message);
			Assert.Contains("expired", Assert.Throws<SecurityException>(() => rv.GetSyvetixPackage("Acme Corp", code, 5)).Message);
			// GetRVInfo checks the package number as Validate does.
			Assert.Contains("match", Assert.Throws<SecurityException>(() => rv.GetRVInfo("Acme Corp", code, 7)).Message);
		}
	}
}
