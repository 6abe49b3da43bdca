/*
 * Copies a folder browser dialog's settings into serializable fields and rebuilds an equivalent
 * dialog, adding a createDirectory flag for which the dialog has no property.
 */
using System;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace Enterprise.RemoteDesktopServices.MessageElements
{
	[XmlSerializerAssembly("Enterprise.RemoteDesktopServices.Shared.XmlSerializers")]
	public class FolderBrowserDialogMessage
	{
		public string description;
		/// <summary>
		/// Holds the Environment.SpecialFolder value as an int, for example 0 for Desktop, and is
		/// cast back when the dialog is rebuilt.
		/// </summary>
		public int rootFolder;
		public string selectedPath;
		public bool showNewFolderButton;

		public bool createDirectory;

		public FolderBrowserDialogMessage()
		{
		}

		public FolderBrowserDialogMessage(FolderBrowserDialog folderBrowserDialog,
			bool createDirectory)
		{
			this.description = folderBrowserDialog.Description;
			this.rootFolder = (int)folderBrowserDialog.RootFolder;
			this.selectedPath = folderBrowserDialog.SelectedPath;
			this.showNewFolderButton = folderBrowserDialog.ShowNewFolderButton;
			this.createDirectory = createDirectory;
		}

		/// <summary>
		/// createDirectory is left out of the returned dialog.
		/// </summary>
		public FolderBrowserDialog GetFolderBrowserDialog()
		{
			return new FolderBrowserDialog
			{
				Description = description,
				RootFolder = (Environment.SpecialFolder)rootFolder,
				SelectedPath = selectedPath,
				ShowNewFolderButton = showNewFolderButton
			};
		}
	}
}
