/*
 * Builds each JSON frame the plugin sends on the control channel: registration, snapshot with its
 * resource descriptors, heartbeat, goodbye, command ack and command result. Every frame carries
 * type, instance_id and generation, apart from the resource descriptor, which is nested inside a
 * snapshot's resources array. The optional fields of the ack and result frames are added only when
 * a value is given, so the desktop app never receives explicit nulls for them.
 */
using System.Diagnostics;
using Newtonsoft.Json.Linq;

namespace CyreTra.Core.Adapter
{
    /// <summary>
    /// Frame constructors for the plugin's end of the host-control channel. Pure and
    /// side-effect-free except for reading the current process id — unit-testable without a real
    /// pipe or Rhino.
    /// </summary>
    internal static class HostControlProtocol
    {
        /// <summary>
        /// Sent in host_register as control_protocol_version.
        /// </summary>
        public const int ControlProtocolVersion = 1;
        /// <summary>
        /// Milliseconds between heartbeats; the client follows each heartbeat with a snapshot.
        /// </summary>
        public const int HeartbeatIntervalMs = 15000;
        /// <summary>
        /// Capability a discovery signal must advertise before the plugin will connect.
        /// </summary>
        public const string HostControlCapability = "host_control_v1";
        /// <summary>
        /// The only capability listed in host_register and the only one a host_command may name.
        /// </summary>
        public const string OpenResourceCapability = "open_resource_v1";

        /// <summary>
        /// Sent as application.id in the register frame.
        /// </summary>
        private const string ApplicationId = "rhino";

        /// <summary>
        /// The nonce and proof come from PipeAuthenticator; pid is read from the running process
        /// each time a frame is built.
        /// </summary>
        public static JObject BuildRegisterFrame(
            string instanceId, int generation, string pluginVersion, string nonce, string proof)
        {
            return new JObject
            {
                ["type"] = "host_register",
                ["control_protocol_version"] = ControlProtocolVersion,
                ["instance_id"] = instanceId,
                ["generation"] = generation,
                ["pid"] = Process.GetCurrentProcess().Id,
                ["application"] = new JObject { ["id"] = ApplicationId },
                ["plugin_version"] = pluginVersion,
                ["capabilities"] = new JArray(OpenResourceCapability),
                ["auth_nonce"] = nonce,
                ["auth_proof"] = proof
            };
        }

        /// <summary>
        /// is_active is always true, since the client only ever describes its one current document.
        /// </summary>
        public static JObject BuildResourceDescriptor(string resourceInstanceId, string path, string linkageId)
        {
            return new JObject
            {
                ["resource_instance_id"] = resourceInstanceId,
                ["path"] = path,
                ["linkage_id"] = linkageId,
                ["is_active"] = true
            };
        }

        /// <summary>
        /// state is always "ready"; the resources array is embedded as passed, empty when no
        /// document is open.
        /// </summary>
        public static JObject BuildSnapshotFrame(string instanceId, int generation, long revision, JArray resources)
        {
            return new JObject
            {
                ["type"] = "host_snapshot",
                ["instance_id"] = instanceId,
                ["generation"] = generation,
                ["revision"] = revision,
                ["state"] = "ready",
                ["resources"] = resources
            };
        }

        /// <summary>
        /// Heartbeats draw on the same revision counter as snapshots.
        /// </summary>
        public static JObject BuildHeartbeatFrame(string instanceId, int generation, long revision)
        {
            return new JObject
            {
                ["type"] = "host_heartbeat",
                ["instance_id"] = instanceId,
                ["generation"] = generation,
                ["revision"] = revision
            };
        }

        /// <summary>
        /// reason is fixed to "exiting" however the session ended.
        /// </summary>
        public static JObject BuildGoodbyeFrame(string instanceId, int generation)
        {
            return new JObject
            {
                ["type"] = "host_goodbye",
                ["instance_id"] = instanceId,
                ["generation"] = generation,
                ["reason"] = "exiting"
            };
        }

        /// <summary>
        /// status is "accepted" or "rejected"; the reason key is omitted, not written as null, when
        /// no reason is given.
        /// </summary>
        public static JObject BuildCommandAckFrame(string instanceId, int generation, string commandId, bool accepted, string reason = null)
        {
            var frame = new JObject
            {
                ["type"] = "host_command_ack",
                ["instance_id"] = instanceId,
                ["generation"] = generation,
                ["command_id"] = commandId,
                ["status"] = accepted ? "accepted" : "rejected",
            };
            if (reason != null)
            {
                frame["reason"] = reason;
            }
            return frame;
        }

        /// <summary>
        /// status is "completed" or "failed"; data, error_code and message are each added only when
        /// non-null.
        /// </summary>
        public static JObject BuildCommandResultFrame(
            string instanceId, int generation, string commandId,
            bool completed, JObject data = null, string errorCode = null, string message = null)
        {
            var frame = new JObject
            {
                ["type"] = "host_command_result",
                ["instance_id"] = instanceId,
                ["generation"] = generation,
                ["command_id"] = commandId,
                ["status"] = completed ? "completed" : "failed",
            };
            if (data != null)
            {
                frame["data"] = data;
            }
            if (errorCode != null)
            {
                frame["error_code"] = errorCode;
            }
            if (message != null)
            {
                frame["message"] = message;
            }
            return frame;
        }
    }
}
