/*
 * Captures a measurement's Uid and Name together with a camera id and turns them into JSON with
 * Newtonsoft. The JSON is written from the nested Dto, whose properties can be set, rather than
 * from the read-only outer object.
 */
using Newtonsoft.Json;
using Jallavia.Breeze.Api.Entry.Measurements;

namespace Jallavia.Breeze.Runtime.Util.Prediction;

public class MeasurementEvent
{
	public MeasurementEvent(Measurement measurement, int cameraId)
	{
		Id = measurement.Uid;
		Name = measurement.Name;
		CameraId = cameraId;
	}

	public string ToJson(bool indented = false)
	{
		var dto = new Dto
		{
			Name = Name,
			Id = Id,
			CameraId = CameraId
		};

		return dto.ToJson(indented);
	}

	public override string ToString()
	{
		return $"Name: {Name}, Id: {Id}, CameraId {CameraId}";
	}

	public string Id { get; }
	public string Name { get; }
	public int CameraId { get; }

	public class Dto
	{
		public string ToJson(bool indented = false)
		{
			// Formatting.None gives single-line JSON, and Formatting.Indented gives multi-line
			// JSON.
			return JsonConvert.SerializeObject(this, indented ? Formatting.Indented : Formatting.None);
		}

		public string Id { get; set; }
		public string Name { get; set; }
		public int CameraId { get; set; }
	}
}
