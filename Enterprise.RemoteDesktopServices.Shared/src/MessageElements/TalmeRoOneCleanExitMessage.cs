/*
 * Serializable message carrying one flag for whether the application exited cleanly; XmlSerializer
 * rebuilds it through the parameterless constructor.
 */
using System.Windows.Forms;
using System.Xml.Serialization;

namespace Enterprise.RemoteDesktopServices.MessageElements
{
	[XmlSerializerAssembly("Enterprise.RemoteDesktopServices.Shared.XmlSerializers")]
	public class TalmeRoOneCleanExitMessage
	{
		public bool cleanExit;

		public TalmeRoOneCleanExitMessage()
		{
		}

		public TalmeRoOneCleanExitMessage(bool cleanExit)
		{
			this.cleanExit = cleanExit;
		}
	}
}
