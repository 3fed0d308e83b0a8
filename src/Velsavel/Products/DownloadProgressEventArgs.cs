/*
 * Event data for download progress: a completion percentage, a settable Cancel flag, and an
 * untyped block payload in the subclass.
 */
using System;

namespace Velsavel.Products {
	public class DownloadProgressEventArgs : EventArgs
	{
		public int PercentComplete {get; set;}
		public bool Cancel {get; set;}
	}

	public class DownloadBlockProgressEventArgs : DownloadProgressEventArgs
	{
		public object BlockSensorDataCollection {get; set;}
	}
}
