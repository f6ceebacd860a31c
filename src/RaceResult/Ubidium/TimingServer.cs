#pragma warning disable 0414, 1591, 8981
#region Designer generated code

using grpc = global::Grpc.Core;

namespace RaceResult.Ubidium {
  public static class TimingServer
  {
    static readonly string __ServiceName = "raceresult.ubidium.TimingServer";

    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::RaceResult.Ubidium.PassingResponse> __Marshaller_raceresult_ubidium_PassingResponse = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::RaceResult.Ubidium.PassingResponse.Parser));
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::RaceResult.Ubidium.PassingRequest> __Marshaller_raceresult_ubidium_PassingRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::RaceResult.Ubidium.PassingRequest.Parser));
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::RaceResult.Ubidium.StatusResponse> __Marshaller_raceresult_ubidium_StatusResponse = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::RaceResult.Ubidium.StatusResponse.Parser));
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::RaceResult.Ubidium.StatusRequest> __Marshaller_raceresult_ubidium_StatusRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::RaceResult.Ubidium.StatusRequest.Parser));
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::RaceResult.Ubidium.CommandResponse> __Marshaller_raceresult_ubidium_CommandResponse = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::RaceResult.Ubidium.CommandResponse.Parser));
    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Marshaller<global::RaceResult.Ubidium.CommandRequest> __Marshaller_raceresult_ubidium_CommandRequest = grpc::Marshallers.Create(__Helper_SerializeMessage, context => __Helper_DeserializeMessage(context, global::RaceResult.Ubidium.CommandRequest.Parser));

    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::RaceResult.Ubidium.PassingResponse, global::RaceResult.Ubidium.PassingRequest> __Method_OpenPassingStream = new grpc::Method<global::RaceResult.Ubidium.PassingResponse, global::RaceResult.Ubidium.PassingRequest>(
        grpc::MethodType.DuplexStreaming,
        __ServiceName,
        "OpenPassingStream",
        __Marshaller_raceresult_ubidium_PassingResponse,
        __Marshaller_raceresult_ubidium_PassingRequest);

    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::RaceResult.Ubidium.StatusResponse, global::RaceResult.Ubidium.StatusRequest> __Method_OpenStatusStream = new grpc::Method<global::RaceResult.Ubidium.StatusResponse, global::RaceResult.Ubidium.StatusRequest>(
        grpc::MethodType.DuplexStreaming,
        __ServiceName,
        "OpenStatusStream",
        __Marshaller_raceresult_ubidium_StatusResponse,
        __Marshaller_raceresult_ubidium_StatusRequest);

    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static readonly grpc::Method<global::RaceResult.Ubidium.CommandResponse, global::RaceResult.Ubidium.CommandRequest> __Method_OpenCommandStream = new grpc::Method<global::RaceResult.Ubidium.CommandResponse, global::RaceResult.Ubidium.CommandRequest>(
        grpc::MethodType.DuplexStreaming,
        __ServiceName,
        "OpenCommandStream",
        __Marshaller_raceresult_ubidium_CommandResponse,
        __Marshaller_raceresult_ubidium_CommandRequest);

    /// <summary>Service descriptor</summary>
    public static global::Google.Protobuf.Reflection.ServiceDescriptor Descriptor
    {
      get { return global::RaceResult.Ubidium.ServiceReflection.Descriptor.Services[1]; }
    }

    /// <summary>Client for TimingServer</summary>
    public class TimingServerClient : grpc::ClientBase<TimingServerClient>
    {
      /// <summary>Creates a new client for TimingServer</summary>
      /// <param name="channel">The channel to use to make remote calls.</param>
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public TimingServerClient(grpc::ChannelBase channel) : base(channel)
      {
      }
      /// <summary>Creates a new client for TimingServer that uses a custom <c>CallInvoker</c>.</summary>
      /// <param name="callInvoker">The callInvoker to use to make remote calls.</param>
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public TimingServerClient(grpc::CallInvoker callInvoker) : base(callInvoker)
      {
      }
      /// <summary>Protected parameterless constructor to allow creation of test doubles.</summary>
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      protected TimingServerClient() : base()
      {
      }
      /// <summary>Protected constructor to allow creation of configured clients.</summary>
      /// <param name="configuration">The client configuration.</param>
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      protected TimingServerClient(ClientBaseConfiguration configuration) : base(configuration)
      {
      }

      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual grpc::AsyncDuplexStreamingCall<global::RaceResult.Ubidium.PassingResponse, global::RaceResult.Ubidium.PassingRequest> OpenPassingStream(grpc::Metadata? headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return OpenPassingStream(new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual grpc::AsyncDuplexStreamingCall<global::RaceResult.Ubidium.PassingResponse, global::RaceResult.Ubidium.PassingRequest> OpenPassingStream(grpc::CallOptions options)
      {
        return CallInvoker.AsyncDuplexStreamingCall(__Method_OpenPassingStream, null, options);
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual grpc::AsyncDuplexStreamingCall<global::RaceResult.Ubidium.StatusResponse, global::RaceResult.Ubidium.StatusRequest> OpenStatusStream(grpc::Metadata? headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return OpenStatusStream(new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual grpc::AsyncDuplexStreamingCall<global::RaceResult.Ubidium.StatusResponse, global::RaceResult.Ubidium.StatusRequest> OpenStatusStream(grpc::CallOptions options)
      {
        return CallInvoker.AsyncDuplexStreamingCall(__Method_OpenStatusStream, null, options);
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual grpc::AsyncDuplexStreamingCall<global::RaceResult.Ubidium.CommandResponse, global::RaceResult.Ubidium.CommandRequest> OpenCommandStream(grpc::Metadata? headers = null, global::System.DateTime? deadline = null, global::System.Threading.CancellationToken cancellationToken = default(global::System.Threading.CancellationToken))
      {
        return OpenCommandStream(new grpc::CallOptions(headers, deadline, cancellationToken));
      }
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      public virtual grpc::AsyncDuplexStreamingCall<global::RaceResult.Ubidium.CommandResponse, global::RaceResult.Ubidium.CommandRequest> OpenCommandStream(grpc::CallOptions options)
      {
        return CallInvoker.AsyncDuplexStreamingCall(__Method_OpenCommandStream, null, options);
      }
      /// <summary>Creates a new instance of client from given <c>ClientBaseConfiguration</c>.</summary>
      [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
      protected override TimingServerClient NewInstance(ClientBaseConfiguration configuration)
      {
        return new TimingServerClient(configuration);
      }
    }

    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static class __Helper_MessageCache<T>
    {
      public static readonly bool IsBufferMessage = global::System.Reflection.IntrospectionExtensions.GetTypeInfo(typeof(global::Google.Protobuf.IBufferMessage)).IsAssignableFrom(typeof(T));
    }

    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static void __Helper_SerializeMessage(global::Google.Protobuf.IMessage message, grpc::SerializationContext context)
    {
      #if !GRPC_DISABLE_FAST_SERIALIZATION
      if (message is global::Google.Protobuf.IBufferMessage)
      {
        context.SetPayloadLength(message.CalculateSize());
        global::Google.Protobuf.MessageExtensions.WriteTo(message, context.GetBufferWriter());
        context.Complete();
        return;
      }
      #endif
      context.Complete(global::Google.Protobuf.MessageExtensions.ToByteArray(message));
    }

    [global::System.CodeDom.Compiler.GeneratedCode("grpc_csharp_plugin", null)]
    static T __Helper_DeserializeMessage<T>(grpc::DeserializationContext context, global::Google.Protobuf.MessageParser<T> parser) where T : global::Google.Protobuf.IMessage<T>
    {
      #if !GRPC_DISABLE_FAST_SERIALIZATION
      if (__Helper_MessageCache<T>.IsBufferMessage)
      {
        return parser.ParseFrom(context.PayloadAsReadOnlySequence());
      }
      #endif
      return parser.ParseFrom(context.PayloadAsNewBuffer());
    }

  }
}
#endregion
