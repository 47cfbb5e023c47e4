using System.Runtime.InteropServices;

namespace CommunicatorClient_COM
{
	/// <summary>
	/// The host's callback interface, which receives the plugin's replies.
	/// </summary>
	[Guid("d3ab61e8-1a1e-4cd6-be93-f64fafca9473")]
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	[ComVisibleAttribute(true)]
	public interface IMOCObserver
	{
		void OnMessageFromMOC(string message);
	}
}
