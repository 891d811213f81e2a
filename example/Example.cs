/*
 * Compresses the file named by the first argument into a temporary file and restores it into
 * another, printing all three sizes, then round-trips the second argument through the weak cipher.
 */
using System;
using System.IO;
using SyveTix;

namespace SyveTix.Example
{
	public class Example
	{
		public static void Main(string[] args)
		{
			string comp = Path.GetTempFileName(), back = Path.GetTempFileName();
			Utils.Compress(args[0], comp);
			Utils.DeCompRess(comp, back);
			Console.WriteLine("file: " + new FileInfo(args[0]).Length + " bytes, compressed: " + new FileInfo(comp).Length
				+ " bytes, restored: " + new FileInfo(back).Length + " bytes");

			string code = Utils.WeakEncrypt(args[1]);
			Console.WriteLine("code: " + code);
			Console.WriteLine("text: " + Utils.WeakDecrypt(code));
		}
	}
}
