using System.Runtime.InteropServices;

namespace CommunicatorClient_COM
{
	/// <summary>
	/// The plugin's COM interface, through which the host drives MOCPlugin.
	/// </summary>
	[Guid("a8f5cba6-92de-49a9-a7bc-9f8ce4aa3fac")]
	[ComVisibleAttribute(true)]
	public interface IMOCPlugin
	{
		bool InitializePlugin();
		bool SetMOCObserver(IMOCObserver observer);
		bool SendMessageToMOC(string message);
		bool DestroyPlugin();
		string LocalUri { get; set; }
	}
}
