// Stand-in for the vendor's device library and the USB multiplexer behind it: a device is a folder
// named by its UDID under the folder that MUXER_DEVICES names ("devices" in the current folder when
// unset).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Dalrilor.Devices.iOS.Managed
{
    /// <summary>
    /// Creates the client of the device multiplexer.
    /// </summary>
    public interface IMuxerDeviceClientFactory
    {
        MuxerDeviceClient Create();
    }

    /// <summary>
    /// Creates a client over the MUXER_DEVICES folder.
    /// </summary>
    public class MuxerDeviceClientFactory : IMuxerDeviceClientFactory
    {
        public MuxerDeviceClient Create()
        {
            return new MuxerDeviceClient(Environment.GetEnvironmentVariable("MUXER_DEVICES") ?? "devices");
        }
    }

    /// <summary>
    /// Lists the devices that are attached: the folders under its own folder.
    /// </summary>
    public class MuxerDeviceClient
    {
        private readonly string folder;

        public MuxerDeviceClient(string folder)
        {
            this.folder = folder;
        }

        public Task<IReadOnlyList<MuxerDevice>> ListDevices(CancellationToken cancellationToken)
        {
            IReadOnlyList<MuxerDevice> devices = Directory.Exists(this.folder)
                ? Directory.GetDirectories(this.folder).Select(path => new MuxerDevice(path)).ToList()
                : new List<MuxerDevice>();
            return Task.FromResult(devices);
        }
    }

    /// <summary>
    /// An attached device, whose folder holds its installed configuration profiles.
    /// </summary>
    public class MuxerDevice
    {
        internal MuxerDevice(string folder)
        {
            this.Folder = folder;
        }

        public string Udid => Path.GetFileName(this.Folder);

        internal string Folder { get; }
    }
}
