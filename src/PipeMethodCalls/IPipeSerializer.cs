/*
 * Turns call payloads into bytes and back, given the target type.
 */
namespace PipeMethodCalls;

public interface IPipeSerializer
{
	public byte[] Serialize(object o);
	public object Deserialize(byte[] data, Type type);
}
