/*
 * Runs Sample1.Main as a console program from a chosen working directory and checks the text it
 * prints: the usage message, the result for each page, a busy engine and error reports. Run
 * changes the process-wide current directory and Console.Out, so each call replaces the settings
 * of the one before.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using IdrFormEngine;
using Xunit;

namespace DotNetSample_VB
{
	public class Sample1Tests
	{
		static string data = AppContext.BaseDirectory + "data";

		/// <summary>
		/// Relative names such as 001.fmt resolve against the given folder, and everything Main
		/// prints is collected in the StringWriter installed as Console.Out.
		/// </summary>
		static string Run(string folder, params string[] args)
		{
			Directory.SetCurrentDirectory(folder);
			StringWriter output = new StringWriter();
			Console.SetOut(output);
			Sample1.Main(args);
			return output.ToString();
		}

		[Fact]
		public void NoArgumentsPrintUsage()
		{
			Assert.Contains("使用方法：XXX.exe 001.fmt [002.fmt ...]", Run(data));
		}

		[Fact]
		public void RecognisesEveryPage()
		{
			// Splitting on the page marker leaves pages[0] holding what was printed before the
			// first page, including the report for missing.fmt.
			string[] pages = Run(data, "001.fmt", "missing.fmt", "002.fmt").Split("-----form.tif");
			string form1 = "1番目のフォーマットがマッチ\nfield(1):ALICE SMITH\nfield(2):12345";
			Assert.Contains("Error No = 104\nフォーマット 002.fmt", pages[0]);
			Assert.Contains("時計回りに0度回転\n" + form1, pages[1]);
			Assert.Contains("時計回りに270度回転\n" + form1, pages[2]);
			Assert.Contains("時計回りに0度回転\n" + form1, pages[3]);
			// The skew is read from the text between に and 度傾き and only has to fall between -3.5
			// and -2.5 degrees.
			Assert.InRange(double.Parse(Regex.Match(pages[3], "に(.*)度傾き").Groups[1].Value), -3.5, -2.5);
			Assert.Contains("2番目のフォーマットがマッチ\nfield(1):TOKYO\nfield(2):98765\nfield(3):BLUE", pages[4]);
			Assert.EndsWith("マッチするフォーマットが見つかりませんでした。\n", pages[5]);
		}

		[Fact]
		public void ReportsEngineInUse()
		{
			// The stub opens its lock file with FileShare.None, so while this engine is held,
			// Sample1's own request cannot get one.
			IEngine engine = EngineFactory.GetEngine();
			string output = Run(data, "001.fmt");
			EngineFactory.ReleaseEngine(ref engine);
			Assert.Equal("SDKは使用中です\n", output);
		}

		[Fact]
		public void ReportsErrors()
		{
			// The empty temporary folder holds none of the data files, so only the format path,
			// given as an absolute path, can be found.
			string folder = Directory.CreateTempSubdirectory().FullName;
			Assert.Contains("System例外が発生しました", Run(folder, data + "/001.fmt"));
			// Both image names listed here are missing, so the output is expected to end with
			// error 102 reported twice.
			File.WriteAllText(folder + "/image.txt", "missing.tif\nmissing.jpg");
			Assert.EndsWith("Error No = 102\n例外が発生しました：Error No = 102\n", Run(folder, data + "/001.fmt"));
		}
	}
}
