/*
 * Serializable message carrying one flag for whether the application exited cleanly; XmlSerializer
 * rebuilds it through the parameterless constructor.
 */
using System.Windows.Forms;
using System.Xml.Serialization;

namespace Enterprise.RemoteDesktopServices.MessageElements
{
	[XmlSerializerAssembly("Enterprise.RemoteDesktopServices.Shared.XmlSerializers")]
	public class CargoWiseOneCleanExitMessage
	{
		public bool cleanExit;

		public CargoWiseOneCleanExitMessage()
		{
		}

		public CargoWiseOneCleanExitMessage(bool cleanExit)
		{
			this.cleanExit = cleanExit;
		}
	}
}
