/*
 * Represents a protobuf request message that carries an unsigned request id and at most one of
 * eight command payloads. The payloads share a single object field, and a case enum records which
 * payload it holds. Every typed accessor reads and writes that shared pair, so setting one payload
 * replaces the previous one. Writing goes through InternalWriteTo and CalculateSize, which must
 * agree field for field. Reading goes through InternalMergeFrom, which consumes tags until the
 * input ends. Copying, merging, equality and hashing all branch on the case enum, so they touch
 * only the active payload.
 */
using pb = global::Google.Protobuf;
using pbr = global::Google.Protobuf.Reflection;

namespace RaceResult.Ubidium
{
    /// <summary>
    /// The debugger shows an instance as its JSON diagnostic text, produced by the ToString
    /// override below.
    /// </summary>
    [global::System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
    public sealed class CommandRequest : pb::IMessage<CommandRequest>, pb::IBufferMessage
    {
        /// <summary>
        /// One shared parser for the type: its factory hands back a fresh empty CommandRequest,
        /// which the library then fills from the input.
        /// </summary>
        private static readonly pb::MessageParser<CommandRequest> _parser = new pb::MessageParser<CommandRequest>(() => new CommandRequest());
        /// <summary>
        /// Holds fields read from the wire whose tags this type does not recognise. It stays null
        /// until the first such field arrives. It is written back out after the known fields, so
        /// unrecognised data survives a read-and-write round trip.
        /// </summary>
        private pb::UnknownFieldSet _unknownFields;

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static pb::MessageParser<CommandRequest> Parser { get { return _parser; } }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public static pbr::MessageDescriptor Descriptor
        {
            // The descriptor is looked up by position, as the first message type in
            // ServiceCommandReflection's file descriptor, so it depends on that ordering.
            get { return ServiceCommandReflection.Descriptor.MessageTypes[0]; }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        pbr::MessageDescriptor pb::IMessage.Descriptor
        {
            get { return Descriptor; }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public CommandRequest()
        {
        }

        /// <summary>
        /// Deep copy: the id is copied by value, and only the active payload is cloned through its
        /// own Clone. Later edits to the copy's payload therefore leave the source untouched, and
        /// vice versa.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public CommandRequest(CommandRequest other) : this()
        {
            id_ = other.id_;
            // Only the case that is set in the source is cloned. With CmdCase None no branch runs,
            // and the new instance keeps cmdCase_ None and cmd_ null.
            switch (other.CmdCase)
            {
                case CmdOneofCase.NewFile:
                    NewFile = other.NewFile.Clone();
                    break;
                case CmdOneofCase.SetTime:
                    SetTime = other.SetTime.Clone();
                    break;
                case CmdOneofCase.GetScreen:
                    GetScreen = other.GetScreen.Clone();
                    break;
                case CmdOneofCase.PressKey:
                    PressKey = other.PressKey.Clone();
                    break;
                case CmdOneofCase.GetSettings:
                    GetSettings = other.GetSettings.Clone();
                    break;
                case CmdOneofCase.SetSettings:
                    SetSettings = other.SetSettings.Clone();
                    break;
                case CmdOneofCase.Reboot:
                    Reboot = other.Reboot.Clone();
                    break;
                case CmdOneofCase.Ping:
                    Ping = other.Ping.Clone();
                    break;
            }

            // Unknown fields are cloned as well, so data the parser did not recognise carries over
            // into the copy.
            _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public CommandRequest Clone()
        {
            // Goes through the copy constructor, so the result shares no mutable payload with this
            // instance.
            return new CommandRequest(this);
        }

        /// <summary>Field number for the "id" field.</summary>
        public const int IdFieldNumber = 1;
        /// <summary>
        /// Proto3 scalar with a default of 0. A zero id is neither written nor merged, so an id of
        /// 0 and an unset id cannot be told apart once encoded.
        /// </summary>
        private uint id_;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public uint Id
        {
            get { return id_; }
            set { id_ = value; }
        }

        /// <summary>Field number for the "new_file" field.</summary>
        public const int NewFileFieldNumber = 11;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public CmdNewFile NewFile
        {
            // The getter yields null whenever another case is active, so only the accessor that
            // matches CmdCase returns an object.
            get { return cmdCase_ == CmdOneofCase.NewFile ? (CmdNewFile)cmd_ : null; }
            set
            {
                // Assigning null to this or to any other payload accessor sets the case to None,
                // whichever case was active. Setting NewFile to null while Ping is held therefore
                // drops the Ping payload too.
                cmd_ = value;
                cmdCase_ = value == null ? CmdOneofCase.None : CmdOneofCase.NewFile;
            }
        }

        /// <summary>Field number for the "set_time" field.</summary>
        public const int SetTimeFieldNumber = 12;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public CmdSetTime SetTime
        {
            get { return cmdCase_ == CmdOneofCase.SetTime ? (CmdSetTime)cmd_ : null; }
            set
            {
                cmd_ = value;
                cmdCase_ = value == null ? CmdOneofCase.None : CmdOneofCase.SetTime;
            }
        }

        /// <summary>Field number for the "get_screen" field.</summary>
        public const int GetScreenFieldNumber = 14;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public CmdGetScreen GetScreen
        {
            get { return cmdCase_ == CmdOneofCase.GetScreen ? (CmdGetScreen)cmd_ : null; }
            set
            {
                cmd_ = value;
                cmdCase_ = value == null ? CmdOneofCase.None : CmdOneofCase.GetScreen;
            }
        }

        /// <summary>Field number for the "press_key" field.</summary>
        public const int PressKeyFieldNumber = 15;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public CmdPressKey PressKey
        {
            get { return cmdCase_ == CmdOneofCase.PressKey ? (CmdPressKey)cmd_ : null; }
            set
            {
                cmd_ = value;
                cmdCase_ = value == null ? CmdOneofCase.None : CmdOneofCase.PressKey;
            }
        }

        /// <summary>Field number for the "get_settings" field.</summary>
        public const int GetSettingsFieldNumber = 16;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public CmdGetSettings GetSettings
        {
            get { return cmdCase_ == CmdOneofCase.GetSettings ? (CmdGetSettings)cmd_ : null; }
            set
            {
                cmd_ = value;
                cmdCase_ = value == null ? CmdOneofCase.None : CmdOneofCase.GetSettings;
            }
        }

        /// <summary>Field number for the "set_settings" field.</summary>
        public const int SetSettingsFieldNumber = 17;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public CmdSetSettings SetSettings
        {
            get { return cmdCase_ == CmdOneofCase.SetSettings ? (CmdSetSettings)cmd_ : null; }
            set
            {
                cmd_ = value;
                cmdCase_ = value == null ? CmdOneofCase.None : CmdOneofCase.SetSettings;
            }
        }

        /// <summary>Field number for the "reboot" field.</summary>
        public const int RebootFieldNumber = 18;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public CmdReboot Reboot
        {
            get { return cmdCase_ == CmdOneofCase.Reboot ? (CmdReboot)cmd_ : null; }
            set
            {
                cmd_ = value;
                cmdCase_ = value == null ? CmdOneofCase.None : CmdOneofCase.Reboot;
            }
        }

        /// <summary>Field number for the "ping" field.</summary>
        public const int PingFieldNumber = 19;
        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public CmdPing Ping
        {
            // This accessor follows the same pattern as the other payloads: a cast of the shared
            // cmd_ guarded by the case check.
            get { return cmdCase_ == CmdOneofCase.Ping ? (CmdPing)cmd_ : null; }
            set
            {
                cmd_ = value;
                cmdCase_ = value == null ? CmdOneofCase.None : CmdOneofCase.Ping;
            }
        }

        /// <summary>
        /// The single slot behind all eight payload accessors. Its runtime type always matches
        /// cmdCase_, because only the accessor setters and ClearCmd change the pair, and they
        /// change it together.
        /// </summary>
        private object cmd_;

        /// <summary>Enum of possible cases for the "cmd" oneof.</summary>
        public enum CmdOneofCase
        {
            /// <summary>
            /// The non-zero values equal the wire field numbers of the payloads, which lets the
            /// hash code mix in the case directly as an int.
            /// </summary>
            None = 0,
            NewFile = 11,
            SetTime = 12,
            GetScreen = 14,
            PressKey = 15,
            GetSettings = 16,
            SetSettings = 17,
            Reboot = 18,
            Ping = 19,
        }

        /// <summary>
        /// None means no payload is set. Serialization, copying and merging then skip the oneof
        /// entirely.
        /// </summary>
        private CmdOneofCase cmdCase_ = CmdOneofCase.None;

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public CmdOneofCase CmdCase
        {
            get { return cmdCase_; }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void ClearCmd()
        {
            // Resets both halves of the oneof together, so the case and the stored object never
            // disagree.
            cmdCase_ = CmdOneofCase.None;
            cmd_ = null;
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override bool Equals(object other)
        {
            return Equals(other as CommandRequest);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public bool Equals(CommandRequest other)
        {
            // Equality is by value. The checks run as null, then same reference, then id, then
            // each payload through object.Equals, then the case, then unknown fields.
            if (ReferenceEquals(other, null))
            {
                return false;
            }
            if (ReferenceEquals(other, this))
            {
                return true;
            }
            if (Id != other.Id) return false;
            // Because inactive accessors return null, each of these comparisons can fail only when
            // one side has that case set. Two instances with different cases fail at the first
            // accessor of either active case.
            if (!object.Equals(NewFile, other.NewFile)) return false;
            if (!object.Equals(SetTime, other.SetTime)) return false;
            if (!object.Equals(GetScreen, other.GetScreen)) return false;
            if (!object.Equals(PressKey, other.PressKey)) return false;
            if (!object.Equals(GetSettings, other.GetSettings)) return false;
            if (!object.Equals(SetSettings, other.SetSettings)) return false;
            if (!object.Equals(Reboot, other.Reboot)) return false;
            if (!object.Equals(Ping, other.Ping)) return false;
            // This catches a case mismatch that the accessor checks alone would miss, keeping
            // equality consistent with the hash, which mixes in the case value.
            if (CmdCase != other.CmdCase) return false;
            return object.Equals(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override int GetHashCode()
        {
            // Unset or default parts are skipped, so equal messages hash alike. For example, two
            // empty requests both return 1 ^ 0 = 1.
            int hash = 1;
            if (Id != 0) hash ^= Id.GetHashCode();
            if (cmdCase_ == CmdOneofCase.NewFile) hash ^= NewFile.GetHashCode();
            if (cmdCase_ == CmdOneofCase.SetTime) hash ^= SetTime.GetHashCode();
            if (cmdCase_ == CmdOneofCase.GetScreen) hash ^= GetScreen.GetHashCode();
            if (cmdCase_ == CmdOneofCase.PressKey) hash ^= PressKey.GetHashCode();
            if (cmdCase_ == CmdOneofCase.GetSettings) hash ^= GetSettings.GetHashCode();
            if (cmdCase_ == CmdOneofCase.SetSettings) hash ^= SetSettings.GetHashCode();
            if (cmdCase_ == CmdOneofCase.Reboot) hash ^= Reboot.GetHashCode();
            if (cmdCase_ == CmdOneofCase.Ping) hash ^= Ping.GetHashCode();
            // The case number itself is XORed in, so an active Reboot payload contributes its own
            // hash and also 18.
            hash ^= (int)cmdCase_;
            if (_unknownFields != null)
            {
                hash ^= _unknownFields.GetHashCode();
            }
            return hash;
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public override string ToString()
        {
            return pb::JsonFormatter.ToDiagnosticString(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void WriteTo(pb::CodedOutputStream output)
        {
            // Hands the stream to the library's raw writer. For IBufferMessage types that writer
            // calls InternalWriteTo below with a write context.
            output.WriteRawMessage(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output)
        {
            // Fields are written in ascending field-number order, and each is skipped when unset,
            // matching proto3 defaults.
            if (Id != 0)
            {
                // A tag is the field number shifted left by three, ORed with the wire type. For
                // field 1 as a varint that is 1 << 3 | 0 = 8. For NewFile below it is 11 << 3 | 2
                // = 90, where wire type 2 marks a length-delimited sub-message.
                output.WriteRawTag(8);
                output.WriteUInt32(Id);
            }
            if (cmdCase_ == CmdOneofCase.NewFile)
            {
                output.WriteRawTag(90);
                output.WriteMessage(NewFile);
            }
            if (cmdCase_ == CmdOneofCase.SetTime)
            {
                output.WriteRawTag(98);
                output.WriteMessage(SetTime);
            }
            if (cmdCase_ == CmdOneofCase.GetScreen)
            {
                output.WriteRawTag(114);
                output.WriteMessage(GetScreen);
            }
            if (cmdCase_ == CmdOneofCase.PressKey)
            {
                output.WriteRawTag(122);
                output.WriteMessage(PressKey);
            }
            if (cmdCase_ == CmdOneofCase.GetSettings)
            {
                // Field 16 gives the tag 16 << 3 | 2 = 130. A tag of 128 or more needs two varint
                // bytes, 0x82 then 0x01, passed here as 130, 1. Fields 17 to 19 follow the same
                // pattern with 138, 146 and 154.
                output.WriteRawTag(130, 1);
                output.WriteMessage(GetSettings);
            }
            if (cmdCase_ == CmdOneofCase.SetSettings)
            {
                output.WriteRawTag(138, 1);
                output.WriteMessage(SetSettings);
            }
            if (cmdCase_ == CmdOneofCase.Reboot)
            {
                output.WriteRawTag(146, 1);
                output.WriteMessage(Reboot);
            }
            if (cmdCase_ == CmdOneofCase.Ping)
            {
                output.WriteRawTag(154, 1);
                output.WriteMessage(Ping);
            }
            // Unknown fields go out last, so they come after every known field in the encoded
            // output.
            if (_unknownFields != null)
            {
                _unknownFields.WriteTo(ref output);
            }
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public int CalculateSize()
        {
            // The result must equal the byte count that InternalWriteTo emits. The library relies
            // on it to write length prefixes when this message is nested, so any change to one
            // method must be mirrored in the other.
            int size = 0;
            if (Id != 0)
            {
                // One byte for tag 8 plus the varint length of the id. For example, id 300 takes
                // two varint bytes, giving 3 bytes in total.
                size += 1 + pb::CodedOutputStream.ComputeUInt32Size(Id);
            }
            if (cmdCase_ == CmdOneofCase.NewFile)
            {
                size += 1 + pb::CodedOutputStream.ComputeMessageSize(NewFile);
            }
            if (cmdCase_ == CmdOneofCase.SetTime)
            {
                size += 1 + pb::CodedOutputStream.ComputeMessageSize(SetTime);
            }
            if (cmdCase_ == CmdOneofCase.GetScreen)
            {
                size += 1 + pb::CodedOutputStream.ComputeMessageSize(GetScreen);
            }
            if (cmdCase_ == CmdOneofCase.PressKey)
            {
                size += 1 + pb::CodedOutputStream.ComputeMessageSize(PressKey);
            }
            if (cmdCase_ == CmdOneofCase.GetSettings)
            {
                // Fields numbered 16 and above have tags of 128 or more, which encode as two
                // bytes, hence 2 instead of 1. ComputeMessageSize already includes the
                // sub-message's length prefix.
                size += 2 + pb::CodedOutputStream.ComputeMessageSize(GetSettings);
            }
            if (cmdCase_ == CmdOneofCase.SetSettings)
            {
                size += 2 + pb::CodedOutputStream.ComputeMessageSize(SetSettings);
            }
            if (cmdCase_ == CmdOneofCase.Reboot)
            {
                size += 2 + pb::CodedOutputStream.ComputeMessageSize(Reboot);
            }
            if (cmdCase_ == CmdOneofCase.Ping)
            {
                size += 2 + pb::CodedOutputStream.ComputeMessageSize(Ping);
            }
            // This is zero when nothing unknown was read, because the set then stays null.
            if (_unknownFields != null)
            {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(CommandRequest other)
        {
            // A null source leaves this instance unchanged rather than throwing.
            if (other == null)
            {
                return;
            }
            // Merge follows proto3 rules: a non-zero id overwrites, while zero counts as unset and
            // cannot clear an existing id.
            if (other.Id != 0)
            {
                Id = other.Id;
            }
            // If the source's case matches this instance's case, the payloads are merged.
            // Otherwise the accessor returns null, a fresh payload replaces the current one, and
            // the previously held case is discarded.
            switch (other.CmdCase)
            {
                case CmdOneofCase.NewFile:
                    // A new payload is created only when this case is not active yet. Otherwise
                    // the existing object is merged in place, so any other holder of that
                    // reference sees the change.
                    if (NewFile == null)
                    {
                        NewFile = new CmdNewFile();
                    }
                    NewFile.MergeFrom(other.NewFile);
                    break;
                case CmdOneofCase.SetTime:
                    if (SetTime == null)
                    {
                        SetTime = new CmdSetTime();
                    }
                    SetTime.MergeFrom(other.SetTime);
                    break;
                case CmdOneofCase.GetScreen:
                    if (GetScreen == null)
                    {
                        GetScreen = new CmdGetScreen();
                    }
                    GetScreen.MergeFrom(other.GetScreen);
                    break;
                case CmdOneofCase.PressKey:
                    if (PressKey == null)
                    {
                        PressKey = new CmdPressKey();
                    }
                    PressKey.MergeFrom(other.PressKey);
                    break;
                case CmdOneofCase.GetSettings:
                    if (GetSettings == null)
                    {
                        GetSettings = new CmdGetSettings();
                    }
                    GetSettings.MergeFrom(other.GetSettings);
                    break;
                case CmdOneofCase.SetSettings:
                    if (SetSettings == null)
                    {
                        SetSettings = new CmdSetSettings();
                    }
                    SetSettings.MergeFrom(other.SetSettings);
                    break;
                case CmdOneofCase.Reboot:
                    if (Reboot == null)
                    {
                        Reboot = new CmdReboot();
                    }
                    Reboot.MergeFrom(other.Reboot);
                    break;
                case CmdOneofCase.Ping:
                    if (Ping == null)
                    {
                        Ping = new CmdPing();
                    }
                    Ping.MergeFrom(other.Ping);
                    break;
            }

            // Unknown fields from both sides are combined, and the result is reassigned because
            // the helper may return a new set.
            _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        public void MergeFrom(pb::CodedInputStream input)
        {
            // Hands the stream to the library's raw reader, which drives InternalMergeFrom below.
            // Parsing merges into the current state rather than replacing it.
            input.ReadRawMessage(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCode]
        [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
        void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input)
        {
            uint tag;
            // ReadTag returns 0 at the end of the input, which ends the loop. Each tag is the full
            // decoded varint, so two-byte tags arrive here as 130 to 154.
            while ((tag = input.ReadTag()) != 0)
            {
                // Wire type 4 is an end-group marker. Seeing one means this message was embedded
                // as a group, so control returns to the enclosing reader.
                if ((tag & 7) == 4)
                {
                    // An end-group tag ends this message.
                    return;
                }
                // Tags are matched including their wire type. A known field number that arrives
                // with an unexpected wire type does not match any case and falls into the default
                // branch.
                switch (tag)
                {
                    default:
                        // Any tag not listed below is stored rather than skipped, so it can be
                        // written back out unchanged.
                        _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                    case 8:
                        {
                            Id = input.ReadUInt32();
                            break;
                        }
                    case 90:
                        {
                            // A fresh payload is always built and then assigned through the
                            // setter, which also sets the case. If the same field occurs several
                            // times, the occurrences merge. If another case arrived earlier, this
                            // field replaces it, because the latest oneof field wins.
                            CmdNewFile subBuilder = new CmdNewFile();
                            // Seeds the new payload with the current one only when it holds the
                            // same case, giving merge semantics for repeated occurrences of the
                            // field.
                            if (cmdCase_ == CmdOneofCase.NewFile)
                            {
                                subBuilder.MergeFrom(NewFile);
                            }
                            input.ReadMessage(subBuilder);
                            // Assigning through the accessor updates cmd_ and cmdCase_ together.
                            NewFile = subBuilder;
                            break;
                        }
                    case 98:
                        {
                            CmdSetTime subBuilder = new CmdSetTime();
                            if (cmdCase_ == CmdOneofCase.SetTime)
                            {
                                subBuilder.MergeFrom(SetTime);
                            }
                            input.ReadMessage(subBuilder);
                            SetTime = subBuilder;
                            break;
                        }
                    case 114:
                        {
                            CmdGetScreen subBuilder = new CmdGetScreen();
                            if (cmdCase_ == CmdOneofCase.GetScreen)
                            {
                                subBuilder.MergeFrom(GetScreen);
                            }
                            input.ReadMessage(subBuilder);
                            GetScreen = subBuilder;
                            break;
                        }
                    case 122:
                        {
                            CmdPressKey subBuilder = new CmdPressKey();
                            if (cmdCase_ == CmdOneofCase.PressKey)
                            {
                                subBuilder.MergeFrom(PressKey);
                            }
                            input.ReadMessage(subBuilder);
                            PressKey = subBuilder;
                            break;
                        }
                    // The matching tags are: 130 for field 16, 138 for field 17, 146 for field 18
                    // and 154 for field 19, each as 16 to 19 << 3 | 2. They mirror the two-byte
                    // tags in InternalWriteTo.
                    case 130:
                        {
                            CmdGetSettings subBuilder = new CmdGetSettings();
                            if (cmdCase_ == CmdOneofCase.GetSettings)
                            {
                                subBuilder.MergeFrom(GetSettings);
                            }
                            input.ReadMessage(subBuilder);
                            GetSettings = subBuilder;
                            break;
                        }
                    case 138:
                        {
                            CmdSetSettings subBuilder = new CmdSetSettings();
                            if (cmdCase_ == CmdOneofCase.SetSettings)
                            {
                                subBuilder.MergeFrom(SetSettings);
                            }
                            input.ReadMessage(subBuilder);
                            SetSettings = subBuilder;
                            break;
                        }
                    case 146:
                        {
                            CmdReboot subBuilder = new CmdReboot();
                            if (cmdCase_ == CmdOneofCase.Reboot)
                            {
                                subBuilder.MergeFrom(Reboot);
                            }
                            input.ReadMessage(subBuilder);
                            Reboot = subBuilder;
                            break;
                        }
                    case 154:
                        {
                            CmdPing subBuilder = new CmdPing();
                            if (cmdCase_ == CmdOneofCase.Ping)
                            {
                                subBuilder.MergeFrom(Ping);
                            }
                            input.ReadMessage(subBuilder);
                            Ping = subBuilder;
                            break;
                        }
                }
            }
        }
    }
}
