// Stand-in for the form recognition engine, which can't be had: Magick.NET handles the
// images, Debian's tesseract reads the fields. It has no licence device.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using ImageMagick;

namespace IdrFormEngine
{
	public enum IdrErrorCode : uint
	{
		IDR_ERR_BMP_INDEX_OVER = 0x101,
		IDR_ERR_BMP_LOAD,
		IDR_ERR_NO_BITMAP,
		IDR_ERR_FORMAT,
		IDR_COMMON_NOMATCH,
		IDR_ERR_LICENSE
	}

	public class IDRException : Exception
	{
		public uint No { get; }

		public IDRException(IdrErrorCode no, Exception inner = null) : base(no.ToString(), inner)
		{
			No = (uint)no;
		}

		public bool InvalidLicense()
		{
			return No == (uint)IdrErrorCode.IDR_ERR_LICENSE;
		}
	}

	public class IDRWarning : IDRException
	{
		public IDRWarning(IdrErrorCode no) : base(no)
		{
		}
	}

	public interface IField
	{
		string ExtractFieldText();
	}

	public interface IFormat
	{
		int FormatNo { get; }
		IField Begin();
		IField Next();
	}

	public interface IFormatList
	{
		void Add(string path);
	}

	public interface IEngine
	{
		IFormatList FormatList { get; }
		void SetBitmap(string path, int pageNo);
		void AutoSkew();
		double GetSkewAngle();
		IFormat MatchFormatRotate();
		int GetRotateAngle();
	}

	public static class EngineFactory
	{
		public static IEngine GetEngine()
		{
			try
			{
				return new Engine { Lock = File.Open(Path.Combine(Path.GetTempPath(), "IdrFormEngine.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None) };
			}
			catch (IOException)
			{
				return null;
			}
		}

		public static void ReleaseEngine(ref IEngine engine)
		{
			((Engine)engine).Lock.Dispose();
			engine = null;
		}
	}

	class Engine : IEngine, IFormatList
	{
		internal FileStream Lock;
		internal IMagickImage<byte> Page;
		List<Format> formats = new List<Format>();
		double skew;
		int rotate;

		public IFormatList FormatList => this;

		public void Add(string path)
		{
			try
			{
				path = Path.GetFullPath(path);
				string[] lines = File.ReadAllLines(path);
				Format format = new Format { FormatNo = formats.Count, Blank = new MagickImage(Path.Combine(Path.GetDirectoryName(path), lines[0])) };
				format.Small = format.Blank.Clone();
				format.Small.Resize(new MagickGeometry("64x64!"));
				for (int i = 1; i < lines.Length; i++)
				{
					format.Fields.Add(new Field { Engine = this, Area = new MagickGeometry(lines[i]) });
				}
				formats.Add(format);
			}
			catch (Exception e)
			{
				throw new IDRException(IdrErrorCode.IDR_ERR_FORMAT, e);
			}
		}

		public void SetBitmap(string path, int pageNo)
		{
			Page = null;
			MagickImageCollection pages;
			try
			{
				pages = new MagickImageCollection(path);
			}
			catch (Exception e)
			{
				throw new IDRException(IdrErrorCode.IDR_ERR_BMP_LOAD, e);
			}
			if (pageNo > pages.Count)
			{
				throw new IDRException(IdrErrorCode.IDR_ERR_BMP_INDEX_OVER);
			}
			Page = pages[pageNo - 1];
		}

		void NeedPage()
		{
			if (Page == null)
			{
				throw new IDRException(IdrErrorCode.IDR_ERR_NO_BITMAP);
			}
		}

		public void AutoSkew()
		{
			NeedPage();
			uint width = Page.Width, height = Page.Height;
			skew = Page.Deskew(new Percentage(40));
			Page.ResetPage();
			Page.Crop(width, height, Gravity.Center);
		}

		public double GetSkewAngle()
		{
			return skew;
		}

		public IFormat MatchFormatRotate()
		{
			NeedPage();
			Format best = null;
			double bestDistance = 0.2;
			for (int r = 0; r < 4; r++)
			{
				IMagickImage<byte> turned = Page.Clone();
				turned.Rotate(r * 90);
				turned.Resize(new MagickGeometry("64x64!"));
				foreach (Format format in formats)
				{
					double distance = turned.Compare(format.Small, ErrorMetric.NormalizedCrossCorrelation);
					if (distance < bestDistance)
					{
						best = format;
						bestDistance = distance;
						rotate = r;
					}
				}
			}
			if (best == null)
			{
				throw new IDRWarning(IdrErrorCode.IDR_COMMON_NOMATCH);
			}
			Page.Rotate(rotate * 90);
			Page.Resize(new MagickGeometry(best.Blank.Width, best.Blank.Height) { IgnoreAspectRatio = true });
			return best;
		}

		public int GetRotateAngle()
		{
			return rotate;
		}
	}

	class Format : IFormat
	{
		internal IMagickImage<byte> Blank, Small;
		internal List<Field> Fields = new List<Field>();
		int next;

		public int FormatNo { get; set; }

		public IField Begin()
		{
			next = 0;
			return Next();
		}

		public IField Next()
		{
			return next < Fields.Count ? Fields[next++] : null;
		}
	}

	class Field : IField
	{
		internal Engine Engine;
		internal MagickGeometry Area;

		public string ExtractFieldText()
		{
			IMagickImage<byte> part = Engine.Page.CloneArea(Area);
			ProcessStartInfo start = new ProcessStartInfo("tesseract", "stdin stdout --psm 7 -l jpn+eng") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
			using (Process tesseract = Process.Start(start))
			{
				part.Write(tesseract.StandardInput.BaseStream, MagickFormat.Png);
				tesseract.StandardInput.Close();
				string text = tesseract.StandardOutput.ReadToEnd().Trim();
				tesseract.WaitForExit();
				return text;
			}
		}
	}
}
