/*
 * Base for messages that copy a Windows Forms file dialog across the channel. The FileDialog
 * constructor snapshots its settings into public fields that XmlSerializer writes, and
 * InitializeFileDialog applies the same fields to a new dialog on the receiving side. Derived open
 * and save messages add their own fields around both steps.
 */
using System.Windows.Forms;
using System.Xml.Serialization;

namespace Enterprise.RemoteDesktopServices.MessageElements
{
	[XmlSerializerAssembly("Enterprise.RemoteDesktopServices.Shared.XmlSerializers")]
	public abstract class FileDialogMessage
	{
		public bool addExtension;
		public bool checkFileExists;
		public bool checkPathExists;
		public string defaultExt;
		public bool dereferenceLinks;
		public string fileName;
		public string filter;
		public int filterIndex;
		public string initialDirectory;
		public bool restoreDirectory;
		public bool showHelp;
		public bool supportMultiDottedExtensions;
		public string title;
		public bool validateNames;

		public FileDialogMessage()
		{
		}

		public FileDialogMessage(FileDialog fileDialog)
		{
			addExtension = fileDialog.AddExtension;
			checkFileExists = fileDialog.CheckFileExists;
			checkPathExists = fileDialog.CheckPathExists;
			defaultExt = fileDialog.DefaultExt;
			dereferenceLinks = fileDialog.DereferenceLinks;
			fileName = fileDialog.FileName;
			filter = fileDialog.Filter;
			filterIndex = fileDialog.FilterIndex;
			initialDirectory = fileDialog.InitialDirectory;
			restoreDirectory = fileDialog.RestoreDirectory;
			showHelp = fileDialog.ShowHelp;
			supportMultiDottedExtensions = fileDialog.SupportMultiDottedExtensions;
			title = fileDialog.Title;
			validateNames = fileDialog.ValidateNames;
		}

		/// <summary>
		/// Must mirror the copying constructor field for field; a property added to one but not the
		/// other is silently lost in transit.
		/// </summary>
		protected void InitializeFileDialog(FileDialog fileDialog)
		{
			fileDialog.AddExtension = addExtension;
			fileDialog.CheckFileExists = checkFileExists;
			fileDialog.CheckPathExists = checkPathExists;
			fileDialog.DefaultExt = defaultExt;
			fileDialog.DereferenceLinks = dereferenceLinks;
			fileDialog.FileName = fileName;
			fileDialog.Filter = filter;
			// FilterIndex is one-based in FileDialog, and the copied value keeps that meaning.
			fileDialog.FilterIndex = filterIndex;
			fileDialog.InitialDirectory = initialDirectory;
			fileDialog.RestoreDirectory = restoreDirectory;
			fileDialog.ShowHelp = showHelp;
			fileDialog.SupportMultiDottedExtensions = supportMultiDottedExtensions;
			fileDialog.Title = title;
			fileDialog.ValidateNames = validateNames;
		}
	}
}
