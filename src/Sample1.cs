/*
 * Runs a console form-recognition pass: the command-line arguments name format files that are
 * loaded into one engine. Each line of image.txt then names an image, and each of its pages is
 * deskewed, matched against the loaded formats with rotation, and read field by field to the
 * console. The engine is kept in a field so the finally block can release it however Run exits.
 */
using System;
using System.IO;
using System.Text;
using IdrFormEngine;

namespace DotNetSample_VB 
{
	
	class Sample1
	{
		IEngine en;

		[STAThread]
		public static void Main(string[] args)
		{
			Sample1 sample = new Sample1();
			sample.Run(args);
		}
		
		public void Run(string[] args)
		{
			try
			{
				// A null engine ends the run before any format is loaded.
				en = EngineFactory.GetEngine();
				if (en == null)
				{
					Console.WriteLine("SDKは使用中です");
					return;
				}
				
				if (args.Length < 1)
				{
					Console.Write("引数にフォーマットファイル名を指定してください。");
					Console.WriteLine("使用方法：XXX.exe 001.fmt [002.fmt ...]");
					Console.WriteLine("機    能：jpgやtifファイルをフォーマット(001.fmt, 002.fmt)に従って");
					Console.WriteLine("          フィールド認識を行い，結果をコンソールに出力する");
					Console.WriteLine("          画像ファイル名はimage.txtに格納しておく必要がある");
					return;
				}
				
				string path;
				foreach (string fmtPath in args)
				{
					Console.WriteLine("フォーマット " + fmtPath + " のロード中・・・");
					try
					{
						// A format that fails to load is reported and skipped, so later formats
						// still load.
						en.FormatList.Add(fmtPath);
					}
					catch (IDRException e)
					{
						Console.WriteLine("例外が発生しました：Error No = {0:X}", e.No);
					}
				}
				

				// jpgまたはtifを名前を1行毎に記述したテキストを開く
				using StreamReader sr = new StreamReader("image.txt", Encoding.Default);

				while ((path = sr.ReadLine()) != null)
				{
					// The loop has no end condition; only the breaks in the catch below end it.
					for (int pageNo = 1; ; pageNo++)
					{
						try
						{
							en.SetBitmap(path, pageNo);
						}
						catch (IDRException e)
						{
							// Page numbers start at 1 and climb until SetBitmap reports an index
							// past the last page.
							if (e.No == (uint)IdrErrorCode.IDR_ERR_BMP_INDEX_OVER)
							{
								break;
							}
							else
							{
								// Any other load error is printed and the next image follows.
								Console.WriteLine("例外が発生しました：Error No = {0:X}", e.No);
								break;
							}
						}

						Console.WriteLine("-----" + path + "の" + pageNo + "ページ-----");

						en.AutoSkew();
						double angle = en.GetSkewAngle();
						Console.WriteLine("時計回りに" + angle + "度傾き補正を行いました");
						
						try
						{
							// Only IDRWarning is caught here, so other exceptions from matching or
							// extraction leave every loop and end the run in the outer handlers.
							IFormat fmt = en.MatchFormatRotate();
							int rotate = en.GetRotateAngle();
							// The angle comes in quarter turns, so 3 prints 270 degrees.
							Console.WriteLine("時計回りに" + (rotate * 90) + "度回転");
							
							// FormatNo starts at 0, so the first loaded format prints as 1.
							Console.WriteLine((fmt.FormatNo + 1) + "番目のフォーマットがマッチ");

							int i = 1;
							// Begin and Next walk the matched fields until null; i numbers them
							// from 1.
							for (IField field = fmt.Begin(); field != null; field = fmt.Next(), i++)
							{
								string text = field.ExtractFieldText();
								Console.WriteLine("field(" + i + "):" + text);
							}
						}
						catch (IDRWarning e)
						{
							if (e.No == (uint)IdrErrorCode.IDR_COMMON_NOMATCH)
							{
								Console.WriteLine("マッチするフォーマットが見つかりませんでした。");
							}
							else
							{
								Console.WriteLine("例外が発生しました：Error No = {0:X}", e.No);
							}
						}
					}
				}
			}
			catch (IDRException e)
			{
				Console.WriteLine("例外が発生しました：Error No = {0:X}", e.No);
				
				if (e.InvalidLicense())
				{
					Console.WriteLine("ライセンス認証に必要なドライバがインストールされていないか、USBキーが接続されていない、若しくはライセンスが無効の可能性があります。\n");
				}

				Console.WriteLine(e);
			}
			catch (Exception e)
			{
				Console.WriteLine("System例外が発生しました：");
				Console.WriteLine("必要なDLL等が実行モジュールと同ディレクトリに存在するか確認してください。\n");
				Console.WriteLine(e);
			}
			finally
			{
				if (en != null)
				{
					EngineFactory.ReleaseEngine(ref en);
				}
			}
		}
	}
}
