using Google.Protobuf;

namespace QuareFen.Ipc
{
	using global::PipeMethodCalls;
	using QuareFen.Core.Contracts.Interfaces;
	using System;

	public partial class ProtobufMessageSerializer<T> : IMessageSerializer, IPipeSerializer
		where T : IMessage<T>
	{
		private readonly MessageParser<T> parser;
		public ProtobufMessageSerializer(MessageParser<T> parser)
		{
			this.parser = parser;
		}

		public byte[] Serialize(object o)
		{
			// The counterpart of Deserialize: every payload is written as the message T.
			return ((T)o).ToByteArray();
		}

		public object Deserialize(byte[] data, Type type)
		{
			// The type argument is ignored: every payload is parsed as T, so both ends must
			// exchange only T.
			return parser.ParseFrom(data);
		}
	}
}
