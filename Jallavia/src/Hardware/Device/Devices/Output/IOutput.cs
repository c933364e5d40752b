/*
 * Output device contract: setup arguments, a header of ids and fields, then per-sample arguments.
 */
namespace Jallavia.Hardware.Device.Devices.Output;

public interface IOutput : IDevice
{
	void Initialize(CommandArgs arguments);

	void Header(List<string> idList, Dictionary<string, string> header);
	
	void OnSample(CommandArgs arguments);
}
