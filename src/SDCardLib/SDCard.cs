using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.IO;
using SDCardLib.Image;
using SDCardIO;
using DiskStreams;

namespace SDCardLib
{
	/// <summary>
	/// Writes raw disk images onto SD cards. The volume is locked and dismounted before the
	/// physical drive is written in double-buffered 512 KiB blocks.
	/// </summary>
	public class SDCard
	{
		#region Variables

		/// <summary>
		/// Version der Library
		/// </summary>
		public const string VERSION = "V1.0";

		/// <summary>
		/// Eventhandler für den Dateikopiervorgang
		/// </summary>
		public event EventHandler<ProgressChangedEventArgs> WriteImageProgressChanged;

		/// <summary>
		/// Eventhandler bei Fehler
		/// </summary>
		public event EventHandler<IoErrorEventArgs> ErrorOccured;

		/// <summary>
		/// Delegate für das asynchrone scannen
		/// </summary>
		private ScanCallback scanForSdcardsDelegate;

		/// <summary>
		/// Delegate für das schreiben des Images auf die SD-Card
		/// </summary>
		private WriteCallback writeImageToSdCardDelegate;

		/// <summary>
		/// Liste aller gefundenen Karten mit Informationen
		/// </summary>
		private List<SDCardDevice> drives;
		/// <summary>
		/// Drives stays null until a scan has finished.
		/// </summary>
		public List<SDCardDevice> Drives
		{
			get { return drives; }
			private set { drives = value; }
		}

		#endregion

		/// <summary>
		/// Initializes a new instance of the <see cref="SDCard"/> class.
		/// </summary>
		public SDCard ()
		{
			scanForSdcardsDelegate = new ScanCallback (ScanForSdCards);
			writeImageToSdCardDelegate = new WriteCallback (WriteImage);
		}

		#region Public methods

		/// <summary>
		/// Scan for SDCards (Asynchronous)
		/// </summary>
		/// <param name="callback">The callback.</param>
		public void AsyncScanForSdCards(AsyncCallback callback)
		{
			// BeginInvoke runs the scan on a thread-pool thread, so callback and Drives are
			// updated off the calling thread.
			if (scanForSdcardsDelegate != null)
				scanForSdcardsDelegate.BeginInvoke (callback, null);
		}

		/// <summary>
		/// Scans for USB SD cards.
		/// </summary>
		public void ScanForSdCards()
		{
			// This replaces the whole list, so earlier SDCardDevice entries are dropped rather
			// than merged.
			Drives = RawDiskAccess.EnumerateDevices ();
		}

		/// <summary>
		/// Schreibt das angegebene Disk-Image über das Handle in die SDCard (Asynchron)
		/// </summary>
		/// <param name="sdcard">Die SDCard (Objekt)</param>
		/// <param name="imageFileBytes">Das Image Bytearray</param>
		/// <param name="callback">The callback.</param>
		public void AsyncWriteImage(SDCardDevice sdcard, byte[] imageFileBytes, AsyncCallback callback)
		{
			// The write and every progress or error event run on a thread-pool thread. UI handlers
			// must marshal back to their own thread.
			if (writeImageToSdCardDelegate != null)
				writeImageToSdCardDelegate.BeginInvoke (sdcard, imageFileBytes, callback, null);
		}

		/// <summary>
		/// Schreibt das angegebene Disk-Image über das Handle in die SDCard
		/// </summary>
		/// <param name="sdcard">Die SDCard (Objekt)</param>
		/// <param name="imagePath">The image path.</param>
		public void WriteImage(SDCardDevice sdcard, string imagePath)
		{
			// The stream buffer of 0x80000 matches the 512 KiB copy block.
			using (var imageFileStream = FileStreamHelpers.OpenFileStream (imagePath, 0x80000)) {
				long imageSize = imageFileStream.Length;
				SafeFileHandle sdCardPhysicalHandle = null;
				SafeFileHandle sdCardLogicalHandle = null;
				try {
					sdCardPhysicalHandle = RawDiskAccess.OpenPhysicalDrive (sdcard.DriveIndex);

					// wie viel PLATZ hat die Karte denn?
					long cardSize = RawDiskAccess.QueryLengthInfo (sdCardPhysicalHandle);
					// Clamp to the card capacity so an image larger than the card writes only as
					// many bytes as the card holds. For example, a 4 GiB image on a 2 GiB card
					// writes 2 GiB, and progress then runs up to 2 GiB.
					imageSize = Math.Min (cardSize, imageSize);

					// Locking and dismounting need the volume handle, which is opened by drive
					// letter, so a card without a letter is rejected before any write.
					if (sdcard.VolumeLetter.Length < 1)
						throw new IOException ("Nutzung der SDKarte ohne Laufwerksbuchstaben wird noch nicht unterstützt");

					sdCardLogicalHandle = RawDiskAccess.OpenVolume (sdcard.VolumeLetter[0]);

					// Den Laufwerkszugriff exklusiv gewinnen! Sonst bekommen wir später Ärger beim Löschen
					RawDiskAccess.LockVolume (sdCardLogicalHandle);

					// eingebundenes Volume aushängen
					if (RawDiskAccess.IsVolumeMounted (sdCardLogicalHandle))
						RawDiskAccess.DismountVolume (sdCardLogicalHandle);

					// schreiben !!
					DoCopy (sdCardPhysicalHandle, imageFileStream, cardSize, imageSize);

					// Laufwerk wieder freigeben...
					if (sdcard.VolumeLetter.Length > 0)
						RawDiskAccess.UnlockVolume (sdCardLogicalHandle);
				} catch (Exception exc) {
					// Errors do not reach the caller as exceptions. With no ErrorOccured handler
					// attached, a failed write goes unnoticed.
					if (ErrorOccured != null)
						ErrorOccured (this, new IoErrorEventArgs (exc.Message));
				} finally {
					// Disposing the handles closes them, which also gives up the lock taken on the
					// volume.
					if (sdCardPhysicalHandle != null)
						sdCardPhysicalHandle.Dispose ();
					if (sdCardLogicalHandle != null)
						sdCardLogicalHandle.Dispose ();
				}
			}
		}

		/// <summary>
		/// Schreibt das angegebene Disk-Image über das Handle in die SDCard
		/// </summary>
		/// <param name="sdcard">Die SDCard (Objekt)</param>
		/// <param name="imageFileBytes">Das Image Bytearray</param>
		public void WriteImage(SDCardDevice sdcard, byte[] imageFileBytes)
		{

			long imageSize = imageFileBytes.Length;
			SafeFileHandle sdCardPhysicalHandle = null;
			SafeFileHandle sdCardLogicalHandle = null;
			try {
				sdCardPhysicalHandle = RawDiskAccess.OpenPhysicalDrive (sdcard.DriveIndex);

				// wie viel PLATZ hat die Karte denn?
				long cardSize = RawDiskAccess.QueryLengthInfo (sdCardPhysicalHandle);
				// Same clamp as the file overload: at most the card capacity is written.
				imageSize = Math.Min (cardSize, imageSize);

				if (sdcard.VolumeLetter.Length < 1)
					throw new IOException ("Nutzung der SDKarte ohne Laufwerksbuchstaben wird noch nicht unterstützt");

				sdCardLogicalHandle = RawDiskAccess.OpenVolume (sdcard.VolumeLetter[0]);

				// Den Laufwerkszugriff exklusiv gewinnen! Sonst bekommen wir später Ärger beim Löschen
				RawDiskAccess.LockVolume (sdCardLogicalHandle);

				// eingebundenes Volume aushängen
				if (RawDiskAccess.IsVolumeMounted (sdCardLogicalHandle))
					RawDiskAccess.DismountVolume (sdCardLogicalHandle);

				// schreiben !!
				DoCopy (sdCardPhysicalHandle, imageFileBytes, cardSize, imageSize);

				// Laufwerk wieder freigeben...
				if (sdcard.VolumeLetter.Length > 0)
					RawDiskAccess.UnlockVolume (sdCardLogicalHandle);
			} catch (Exception exc) {
				// Failures end up only in ErrorOccured. With no handler attached they are lost.
				if (ErrorOccured != null)
					ErrorOccured (this, new IoErrorEventArgs (exc.Message));
			} finally {
				if (sdCardPhysicalHandle != null)
					sdCardPhysicalHandle.Dispose ();
				if (sdCardLogicalHandle != null)
					sdCardLogicalHandle.Dispose ();
			}

		}

		#endregion


		#region Private methods

		/// <summary>
		/// Kopiert das Image blockweise auf die SDCard
		/// </summary>
		/// <param name="sdCardPhysicalHandle">The handle of the physical drive of the card.</param>
		/// <param name="imageFileStream">The image file stream.</param>
		/// <param name="sizeCard">Size of the card.</param>
		/// <param name="sizeFile">Size of the file.</param>
		private void DoCopy(SafeFileHandle sdCardPhysicalHandle, FileStream imageFileStream, long sizeCard, long sizeFile)
		{
			long totalWritten = 0;
			Action<SafeFileHandle, byte[], int> fileWriteAction = RawDiskAccess.WriteBlock;
			IAsyncResult writeResult = null;

			// Puffer initialisieren
			byte[] buffer1 = new byte[0x80000]; // 512K
			byte[] buffer2 = new byte[0x80000]; // 512K

			// Puffer 1 und Schreiboperation initialisieren
			int bytes = (int)Math.Min (sizeFile, 512 * 1024);
			FileStreamHelpers.ReadExactly (imageFileStream, buffer1, bytes);

			while (bytes != 0) {
				// bis hier vorher wurde buffer1 mit dem gültigen Inhalt gelesen, den wir schreiben wollen
				// nun geben wir buffer1 für die Schreiboperation frei (ohne abzuwarten, dass der Schreibvorgang
				// auf dem sdCardPhysicalHandle bereits das Einlesen des Blockes in den Puffer ausgeführt hat
				if (totalWritten < sizeCard) {
					// Wenn die Karte noch nicht voll ist, dann asynchron schreiben (Wert von writeResult für EndInvoke merken!)
					int writeLength = (int)Math.Min (bytes, sizeCard - totalWritten);
					// The write runs on a thread-pool thread and still reads buffer1, so buffer1
					// must not be refilled until EndInvoke returns. writeLength never goes past
					// the end of the card.
					writeResult = fileWriteAction.BeginInvoke (sdCardPhysicalHandle, buffer1, writeLength, null, null);
				}

				// ab jetzt noch schreibender Zugriff auf buffer1 wegen Asynchronität des Schreibvorganges nicht möglich

				// Einlesen des nächsten Puffers, schreibender Zugriff auf buffer2 ist hier erlaubt.
				totalWritten += bytes;
				long remainingBytes = sizeFile - totalWritten;

				if (remainingBytes > 0) {
					bytes = (int)Math.Min (remainingBytes, 512 * 1024);
					// This read into buffer2 overlaps with the pending write of buffer1, and that
					// overlap is the point of the double buffering. Reading into buffer1 here
					// would corrupt the data being written.
					FileStreamHelpers.ReadExactly (imageFileStream, buffer2, bytes);
				}
				// EndInvoke rethrows any exception thrown inside WriteBlock. It must finish before
				// the swap below hands buffer1 back for reading.
				try {
					// Warten bis der Schreibvorgang im Thread beendet ist.
					fileWriteAction.EndInvoke (writeResult);

					// Der Lesevorgang aus dem FileStream wurde bereits vor dem Schreibvorgang beendet.
					// hier also prüfen, ob ein Win32-Fehler vorliegt.
					if (RawDiskAccess.GetLastException () != null) {
						// The Win32 failure is kept apart from the delegate result. Clearing it
						// before throwing keeps a stale error from failing the next copy.
						Exception e = new Exception (RawDiskAccess.GetLastException ().Message);
						RawDiskAccess.ClearLastException ();
						throw e;
					}
				} catch (Exception e) {
					// Every write failure leaves DoCopy as ImageException. WriteImage catches it
					// and passes only its message on through ErrorOccured.
					throw new SDCardLib.Image.ImageException (ImageErrorCode.Writing_to_the_SD_Card_failed, e.Message, e);
				}

				// Ausgabe lässt die Berechnung bis 100% hochlaufen, nach Beendigung des Schreibvorgangs
				if (WriteImageProgressChanged != null)
					WriteImageProgressChanged (this, new ProgressChangedEventArgs (totalWritten, sizeFile));

				// Ende erreicht? Return
				if (remainingBytes == 0)
					return;

				// Im nächsten Lauf mit der Schreiboperation für buffer2 beginnen,
				// und buffer1 neu auffüllen.

				// Tauschen der Puffer

				byte[] temp = buffer1;
				// Swap only after the write has finished. The freshly filled buffer2 becomes the
				// next block to write, and the written one becomes free for reading.
				buffer1 = buffer2;
				buffer2 = temp;
			}
		}

		private void DoCopy(SafeFileHandle sdCardPhysicalHandle, byte[] imageFileBytes, long sizeCard, long sizeFile)
		{
			long totalWritten = 0;
			Action<SafeFileHandle, byte[], int> fileWriteAction = RawDiskAccess.WriteBlock;
			IAsyncResult writeResult = null;

			// Puffer initialisieren
			byte[] buffer1 = new byte[0x80000]; // 512K
			byte[] buffer2 = new byte[0x80000]; // 512K

			// Puffer 1 und Schreiboperation initialisieren
			int bytes = (int)Math.Min (sizeFile, 512 * 1024);
			// startindex is passed by ref so that each CopyBytes continues where the previous
			// block ended.
			int startindex = 0;
			FileStreamHelpers.CopyBytes (imageFileBytes, buffer1, ref startindex, bytes);

			while (bytes != 0) {
				// bis hier vorher wurde buffer1 mit dem gültigen Inhalt gelesen, den wir schreiben wollen
				// nun geben wir buffer1 für die Schreiboperation frei (ohne abzuwarten, dass der Schreibvorgang
				// auf dem sdCardPhysicalHandle bereits das Einlesen des Blockes in den Puffer ausgeführt hat

				if (totalWritten < sizeCard) {
					// Wenn die Karte noch nicht voll ist, dann asynchron schreiben (Wert von writeResult für EndInvoke merken!)
					int writeLength = (int)Math.Min (bytes, sizeCard - totalWritten);
					// Same rule as the stream copy: buffer1 belongs to the pending write until
					// EndInvoke.
					writeResult = fileWriteAction.BeginInvoke (sdCardPhysicalHandle, buffer1, writeLength, null, null);
				}

				// ab jetzt noch schreibender Zugriff auf buffer1 wegen Asynchronität des Schreibvorganges nicht möglich

				// Einlesen des nächsten Puffers, schreibender Zugriff auf buffer2 ist hier erlaubt.
				totalWritten += bytes;
				long remainingBytes = sizeFile - totalWritten;

				if (remainingBytes > 0) {
					bytes = (int)Math.Min (remainingBytes, 512 * 1024);
					// The source array is read into buffer2 while buffer1 is being written.
					FileStreamHelpers.CopyBytes (imageFileBytes, buffer2, ref startindex, bytes);
				}

				try {
					// Warten bis der Schreibvorgang im Thread beendet ist.
					fileWriteAction.EndInvoke (writeResult);

					// Der Lesevorgang aus dem Puffer wurde bereits vor dem Schreibvorgang beendet.
					// hier also prüfen, ob ein Win32-Fehler vorliegt.
					if (RawDiskAccess.GetLastException () != null) {
						Exception e = new Exception (RawDiskAccess.GetLastException ().Message);
						RawDiskAccess.ClearLastException ();
						throw e;
					}
				} catch (Exception e) {
					throw new SDCardLib.Image.ImageException (ImageErrorCode.Writing_to_the_SD_Card_failed, e.Message, e);
				}

				// Ausgabe lässt die Berechnung bis 100% hochlaufen, nach Beendigung des Schreibvorgangs
				if (WriteImageProgressChanged != null)
					WriteImageProgressChanged (this, new ProgressChangedEventArgs (totalWritten, sizeFile));

				// Ende erreicht? Return
				if (remainingBytes == 0)
					return;

				// Im nächsten Lauf mit der Schreiboperation für buffer2 beginnen,
				// und buffer1 neu auffüllen.

				// Tauschen der Puffer
				byte[] temp = buffer1;
				buffer1 = buffer2;
				buffer2 = temp;
			}
		}
		#endregion Private methods


	}


}
