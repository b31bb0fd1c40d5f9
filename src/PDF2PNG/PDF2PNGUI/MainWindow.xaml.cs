/*
 * Converts a chosen PDF into one image file per page, optionally runs OCR on each page into a text
 * file, and then shows the images from the output folder in a scrolling panel. The Perform button
 * checks the PDF path, the output folder (or makes a timestamped desktop folder), the DPI and the
 * format, then disables the window and clears old previews. It awaits Convert, reloads the
 * folder's images into _images and lays them out. Convert renders each page, turns it into a WPF
 * BitmapSource, encodes it, and passes the same BitmapSource to an OCR engine kept in a field
 * across runs. Resizing the window lays the cached images out again to fit the viewport height.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Windows.Data.Pdf;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;
using Application = System.Windows.Application;
using BitmapEncoder = System.Windows.Media.Imaging.BitmapEncoder;
using BitmapFrame = System.Windows.Media.Imaging.BitmapFrame;
using DataFormats = System.Windows.DataFormats;
using DragDropEffects = System.Windows.DragDropEffects;
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using MessageBox = System.Windows.MessageBox;
using Orientation = System.Windows.Controls.Orientation;

namespace PDF2PNGUI
{
	public partial class MainWindow : Window
	{
		/// <summary>
		/// Extensions LoadImages accepts; the match is case-sensitive, so a file ending ".PNG" is
		/// not previewed.
		/// </summary>
		private static readonly string[] IMAGE_EXTENTIONS = { ".png", ".bmp", ".jpg", ".jpeg", ".gif", ".tif", ".tiff", };

		/// <summary>
		/// Both paths are reset from the text boxes on every Perform click; the save folder is also
		/// the one opened in Explorer afterwards.
		/// </summary>
		private string _pdfPath;
		private string _saveFolderPath;

		/// <summary>
		/// Previews built by LoadImages, held apart from the panel so UpdateImages can re-add them
		/// with a new MaxHeight on each resize.
		/// </summary>
		private readonly List<System.Windows.Controls.Image> _images;
		/// <summary>
		/// Created on the first page that needs OCR; if creation yields null, it is retried on each
		/// later page and OCR is skipped for that page.
		/// </summary>
		private OcrEngine engine;

		public MainWindow()
		{
			InitializeComponent();

			_images = new List<System.Windows.Controls.Image>();
		}

		private void MainWindow_OnSizeChanged(object sender, SizeChangedEventArgs e)
		{
			// SizeChanged can arrive before initialization finishes, when the panel and scroll
			// viewer are not ready to lay out.
			if (!IsInitialized) return;
			UpdateImages();
		}

		private void MainWindow_OnDrop(object sender, System.Windows.DragEventArgs e)
		{
			// Only the first dropped path is taken; the extension is not rechecked here because
			// PreviewDragOver refuses anything but a single .pdf.
			if (!(e.Data.GetData(DataFormats.FileDrop) is string[] paths) || paths.Length == 0) return;
			TxtPdfPath.Text = paths[0];
		}

		private void MainWindow_OnPreviewDragOver(object sender, System.Windows.DragEventArgs e)
		{
			// Marking the event handled keeps child controls such as the text box from replacing
			// the effect chosen below.
			e.Handled = true;

			if (!e.Data.GetDataPresent(DataFormats.FileDrop, true))
			{
				e.Effects = DragDropEffects.None;
				return;
			}

			if (!(e.Data.GetData(DataFormats.FileDrop) is string[] paths) || paths.Length != 1)
			{
				e.Effects = DragDropEffects.None;
				return;
			}

			// Extension is lower-cased first, so "Report.PDF" is accepted as well.
			e.Effects = System.IO.Path.GetExtension(paths[0]).ToLower() == ".pdf" ? DragDropEffects.Copy : DragDropEffects.None;
		}

		private void BtnPdfPath_OnClick(object sender, RoutedEventArgs e)
		{
			// Cancelling the dialog clears the text box, since the result's flag is false and its
			// path is empty.
			var result = OpenFileDialog("PDF ファイル(*.pdf)|*.pdf", "変換元PDFの選択", string.IsNullOrEmpty(TxtPdfPath.Text) ? "" : TxtPdfPath.Text);
			TxtPdfPath.Text = result.Item1 ? result.Item2 : "";
		}

		private void BtnSaveFolder_OnClick(object sender, RoutedEventArgs e)
		{
			var result = OpenFolderDialog("変換後の画像ファイル保存先フォルダの選択", string.IsNullOrEmpty(TxtSaveFolder.Text) ? "" : TxtSaveFolder.Text);
			TxtSaveFolder.Text = result.Item1 ? result.Item2 : "";
		}

		private async void BtnPerform_OnClick(object sender, RoutedEventArgs e)
		{
			_pdfPath = TxtPdfPath.Text.Trim();
			if (string.IsNullOrEmpty(_pdfPath))
			{
				MessageBox.Show("変換元PDFを指定してください", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
				BtnPdfPath.Focus();
				return;
			}

			if (!File.Exists(_pdfPath))
			{
				MessageBox.Show("変換元PDFが存在しません", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
				BtnPdfPath.Focus();
				return;
			}

			if (ChkSaveFolder.IsChecked == true)
			{
				_saveFolderPath = TxtSaveFolder.Text.Trim();
				if (string.IsNullOrEmpty(_saveFolderPath))
				{
					MessageBox.Show("変換後画像ファイル保存先を指定してください", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
					BtnSaveFolder.Focus();
					return;
				}

				// An existing folder is used as is; otherwise it is created.
				if (!Directory.Exists(_saveFolderPath) && !Directory.CreateDirectory(_saveFolderPath).Exists)
				{
					MessageBox.Show("変換後画像ファイル保存先の作成に失敗しました", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
					BtnSaveFolder.Focus();
					return;
				}
			}
			else
			{
				// Folder name is the PDF name plus a local timestamp to the second, so two runs
				// within the same second share one folder.
				_saveFolderPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), $"{System.IO.Path.GetFileNameWithoutExtension(_pdfPath)}_{DateTime.Now:yyyyMMddHHmmss}");
				if (!Directory.CreateDirectory(_saveFolderPath).Exists)
				{
					MessageBox.Show("変換後画像ファイル保存先の作成に失敗しました", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
					BtnSaveFolder.Focus();
					return;
				}

			}

			if (!int.TryParse(TxtDpi.Text.Trim(), out var dpi))
			{
				MessageBox.Show("DPIは数値で指定してください", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
				TxtDpi.Focus();
				return;
			}

			if (dpi < 16)
			{
				MessageBox.Show("DPIは16以上の数値で指定してください", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
				TxtDpi.Focus();
				return;
			}

			// The format is the Tag of the first checked radio button in SpnlFormat, "png" if
			// none; a Tag GetEncoder does not know makes Convert throw, which the catch below
			// reports.
			var extension = SpnlFormat.Children.OfType<System.Windows.Controls.RadioButton>().Where(x => x.IsChecked == true).FirstOrDefault()?.Tag as string ?? "png";

			try
			{
				IsEnabled = false;
				Cursor = System.Windows.Input.Cursors.Wait;

				// Clearing first drops the previous run's previews, and its DoEvents lets the
				// empty panel repaint while the window is disabled.
				ClearImages();

				await Convert(_pdfPath, _saveFolderPath, dpi, extension, ChkOcr.IsChecked == true);
				// Every image in the folder is loaded, including files that were already in a
				// user-chosen folder before this run.
				LoadImages(_saveFolderPath);

				UpdateImages();

				Process.Start("explorer.exe", _saveFolderPath);

				IsEnabled = true;
				Cursor = System.Windows.Input.Cursors.Arrow;
			}
			catch (Exception x)
			{
				// On any failure the window is re-enabled and the cursor restored before the
				// message is shown.
				IsEnabled = true;
				Cursor = System.Windows.Input.Cursors.Arrow;
				MessageBox.Show($"PDFの画像変換処理中にエラーが発生しました\n({x.Message})", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		/// <summary>
		/// Frees the GDI bitmap handle that ConvertToBitmapSource obtains from GetHbitmap.
		/// </summary>
		[DllImport("gdi32")]
		private static extern bool DeleteObject(IntPtr hObject);

		/// <summary>
		/// Reads the whole PDF into memory and wraps it as a random-access stream for PdfDocument;
		/// the return value is always 0.
		/// </summary>
		private async Task<int> Convert(string pdfpath, string saveFolderPath, int dpi = 300, string extension = "png", bool ocrRecognize = true)
		{
			var filenameBase = System.IO.Path.GetFileNameWithoutExtension(pdfpath);

			using (var stream = new MemoryStream(File.ReadAllBytes(pdfpath)))
			using (var sr = stream.AsRandomAccessStream())
			{
				var doc = await PdfDocument.LoadFromStreamAsync(sr);

				// One OCR text file per call, named with a timestamp; each recognized page is
				// appended in page order, so the file appears only if at least one page is
				// recognized.
				var ocr_txt_path = System.IO.Path.Combine(saveFolderPath, $"{filenameBase}_{DateTime.Now:yyyyMMddHHmmss}.txt");

				for (uint i = 0; i < doc.PageCount; i++)
				{
					// Pages are numbered from 1 with four-digit padding: index 0 gives
					// "name_0001.png".
					var imageFilePath = System.IO.Path.Combine(saveFolderPath, $"{filenameBase}_{(i + 1):0000}.{extension}");
					using (var page = doc.GetPage(i))
					using (var pageStream = new MemoryStream())
					using (var pageSr = pageStream.AsRandomAccessStream())
					{
						// Target size traced: a width of 816 divided by 96/72 gives 612, times
						// 300/72 gives 2550 pixels at 300 DPI; the cast truncates any fraction.
						var renderOption = new PdfPageRenderOptions
						{
							DestinationWidth = (uint)(page.Size.Width / (96.0 / 72) * (dpi / 72.0)),
							DestinationHeight = (uint)(page.Size.Height / (96.0 / 72) * (dpi / 72.0)),
						};
						// Rendering writes into pageStream through its random-access wrapper, and
						// the next step reads that same stream back as a System.Drawing image.
						await page.RenderToStreamAsync(pageSr, renderOption);

						using (var bmp = System.Drawing.Image.FromStream(pageStream))
						{
							var bmpsource = ConvertToBitmapSource(bmp as Bitmap);
							SaveImage(bmpsource, imageFilePath, extension);

							// Skipping OCR still disposes the page, its streams and the bitmap
							// through the using blocks.
							if (!ocrRecognize) continue;

							// The engine uses the user profile's languages and is reused for later
							// pages and later runs.
							if (engine == null) engine = OcrEngine.TryCreateFromUserProfileLanguages();
							if (engine == null) continue;

							var text = await RecognizeFromBitmapAsync(engine, bmpsource);

							// Opened in append mode per page, so each page's text follows the
							// previous page's text.
							using (var sw = new StreamWriter(ocr_txt_path, true))
							{
								sw.WriteLine(text);
							}
						}
					}
				}
			}

			return 0;
		}

		/// <summary>
		/// Redraws the page onto a fresh Bitmap, then hands its GDI handle to WPF to get a
		/// BitmapSource at the same pixel size.
		/// </summary>
		private static BitmapSource ConvertToBitmapSource(Bitmap bmp)
		{
			using (var dstBmp = new Bitmap(bmp.Width, bmp.Height))
			using (Graphics g = Graphics.FromImage(dstBmp))
			{
				g.DrawImage(bmp, 0, 0, bmp.Width, bmp.Height);
				var hBmp = dstBmp.GetHbitmap();
				var bmpSource = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(hBmp, IntPtr.Zero, System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromWidthAndHeight(bmp.Width, bmp.Height));
				// The handle from GetHbitmap is not released when the Bitmap is disposed, so it is
				// deleted here explicitly.
				DeleteObject(hBmp);

				return bmpSource;
			}
		}

		/// <summary>
		/// Overwrites any existing file at the path; it returns true whenever it returns, and
		/// encoder errors propagate to the caller.
		/// </summary>
		private static bool SaveImage(BitmapSource bitmapSource, string imageFilePath, string extension = "png")
		{
			using (var fs = new FileStream(imageFilePath, FileMode.Create))
			{
				var encoder = GetEncoder(extension);
				encoder.Frames.Add(BitmapFrame.Create(bitmapSource));
				encoder.Save(fs);
				fs.Flush();
				return true;
			}
		}

		/// <summary>
		/// Keys are format tags without a dot; "jpeg" or "tiff" throw even though LoadImages
		/// accepts those extensions.
		/// </summary>
		private static BitmapEncoder GetEncoder(string extension)
		{
			switch (extension)
			{
				case "png":
					return new PngBitmapEncoder();
				case "bmp":
					return new BmpBitmapEncoder();
				case "jpg":
					return new JpegBitmapEncoder();
				case "gif":
					return new GifBitmapEncoder();
				case "tif":
					return new TiffBitmapEncoder();
				default:
					throw new ArgumentException();
			}
		}

		private void LoadImages(string path)
		{
			// Only top-level files are read, in the order Directory.GetFiles returns them.
			var pathes = Directory.GetFiles(path).Where(x => IMAGE_EXTENTIONS.Any(ext => System.IO.Path.GetExtension(x) == ext));

			_images.Clear();
			foreach (var p in pathes)
			{
				using (var fs = new FileStream(p, FileMode.Open))
				{
					var bmpImg = new BitmapImage();
					bmpImg.BeginInit();
					// OnLoad decodes the whole image during EndInit, so the stream can be closed
					// right after without leaving the file open.
					bmpImg.CacheOption = BitmapCacheOption.OnLoad;
					bmpImg.StreamSource = fs;
					bmpImg.EndInit();
					fs.Close();

					var img = new System.Windows.Controls.Image { Source = bmpImg, Margin = new System.Windows.Thickness(10) };
					_images.Add(img);
				}
			}
		}

		private void UpdateImages()
		{
			SPnlImages.Children.Clear();
			foreach (var e in _images)
			{
				// Each image is capped to the visible height minus its margins: a 600 viewport
				// with 10 margins gives a MaxHeight of 580.
				e.MaxHeight = ScrMain.ViewportHeight - e.Margin.Top - e.Margin.Bottom;
				SPnlImages.Children.Add(e);
			}
			SPnlImages.UpdateLayout();
		}

		private void ClearImages()
		{
			SPnlImages.Children.Clear();
			_images.Clear();
			DoEvents();
		}

		/// <summary>
		/// OcrEngine takes a SoftwareBitmap, so the BitmapSource is encoded as BMP bytes and
		/// decoded again; recognized lines are joined with "\n", losing word positions.
		/// </summary>
		private static async Task<string> RecognizeFromBitmapAsync(OcrEngine engine, BitmapSource bmpsource)
		{
			var encoder = new BmpBitmapEncoder();
			encoder.Frames.Add(BitmapFrame.Create(bmpsource));

			using (var ms = new MemoryStream())
			{
				encoder.Save(ms);
				using (var bitmap = await LoadImageFromByteArrayAsync(ms.ToArray()))
				{
					var ocr = await engine.RecognizeAsync(bitmap);

					var lines = new List<string>();
					ocr.Lines.ToList().ForEach(line => lines.Add(line.Text));

					return string.Join("\n", lines);
				}
			}
		}

		/// <summary>
		/// Writes the bytes into an in-memory stream, flushes it and throws if the flush reports
		/// false, then decodes to premultiplied BGRA8; the caller disposes the returned bitmap.
		/// </summary>
		private static async Task<SoftwareBitmap> LoadImageFromByteArrayAsync(byte[] ba)
		{
			using (var stream = new InMemoryRandomAccessStream())
			using (var output = stream.GetOutputStreamAt(0))
			using (var dw = new DataWriter(output))
			{
				dw.WriteBytes(ba);
				await dw.StoreAsync();
				if (!await output.FlushAsync()) throw new InvalidOperationException();

				var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(stream);
				var bitmap = await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
				return bitmap;
			}
		}

		/// <summary>
		/// Returns (true, chosen path) or (false, "") on cancel; an existing current file is
		/// preselected, and its folder becomes the starting directory.
		/// </summary>
		private Tuple<bool, string> OpenFileDialog(string filter, string title, string current)
		{
			var dialog = new Microsoft.Win32.OpenFileDialog();
			dialog.FilterIndex = 1;
			dialog.Filter = filter;
			dialog.Title = title;
			dialog.CheckFileExists = true;
			dialog.CheckPathExists = true;
			dialog.ValidateNames = true;
			if (string.IsNullOrEmpty(current))
			{
				dialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
			}
			else
			{
				var c = current.Trim();
				dialog.InitialDirectory = System.IO.Path.GetDirectoryName(current);
				if (File.Exists(c)) dialog.FileName = c;
			}
			if (dialog.ShowDialog() != true) return new Tuple<bool, string>(false, "");
			return new Tuple<bool, string>(true, dialog.FileName);
		}

		/// <summary>
		/// Returns (true, chosen folder) or (false, ""), starting from the current folder or the
		/// desktop.
		/// </summary>
		private Tuple<bool, string> OpenFolderDialog(string title, string current)
		{
			var dialog = new FolderBrowserDialog();
			dialog.Description = title;

			if (string.IsNullOrEmpty(current))
			{
				dialog.SelectedPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
			}
			else
			{
				dialog.SelectedPath = current;
			}

			if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return new Tuple<bool, string>(false, "");
			return new Tuple<bool, string>(true, dialog.SelectedPath);
		}

		/// <summary>
		/// Pushes a nested dispatcher frame that a Background-priority callback ends, so queued
		/// work of higher priority, such as layout and rendering, runs before this returns.
		/// </summary>
		private static void DoEvents()
		{
			var frame = new DispatcherFrame(true);
			DispatcherOperationCallback callback = f =>
			{
				((DispatcherFrame)f).Continue = false;
				return null;
			};
			Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, callback, frame);
			Dispatcher.PushFrame(frame);
		}
	}
}
