// Stand-in for the vendor's MDM client and the device's profile store: profiles are property lists
// kept as <PayloadIdentifier>.mobileconfig in the device's folder.
using Claunia.PropertyList;
using Dalrilor.Devices.iOS.Managed;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Dalrilor.Devices.iOS.Mdm
{
    /// <summary>
    /// Creates the MDM client of a device.
    /// </summary>
    public interface IMdmClientFactory
    {
        Task<MdmClient> Create(MuxerDeviceClient muxer, MuxerDevice device, CancellationToken cancellationToken);
    }

    public class MdmClientFactory : IMdmClientFactory
    {
        public Task<MdmClient> Create(MuxerDeviceClient muxer, MuxerDevice device, CancellationToken cancellationToken)
        {
            return MdmClient.Create(muxer, device, cancellationToken);
        }
    }

    public enum MdmStatusCode
    {
        Acknowledged,
        Error
    }

    /// <summary>
    /// A configuration profile installed on a device.
    /// </summary>
    public class InstalledProfile
    {
        public string DisplayName { get; set; }

        public string Identifier { get; set; }

        public string UUID { get; set; }

        public int Version { get; set; }

        public bool IsActive { get; set; }
    }

    /// <summary>
    /// Installs, lists and removes the configuration profiles of one device.
    /// </summary>
    public sealed class MdmClient : IDisposable
    {
        private readonly MuxerDevice device;

        private MdmClient(MuxerDevice device)
        {
            this.device = device;
        }

        public static Task<MdmClient> Create(MuxerDeviceClient muxer, MuxerDevice device, CancellationToken cancellationToken)
        {
            return Task.FromResult(new MdmClient(device));
        }

        public Task SendHello(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Stores a configuration profile under its identifier, replacing one with that identifier.
        /// </summary>
        public Task<MdmStatusCode> InstallProfile(byte[] data, CancellationToken cancellationToken)
        {
            NSDictionary profile;
            try
            {
                profile = PropertyListParser.Parse(data) as NSDictionary;
            }
            catch (Exception)
            {
                profile = null;
            }

            var identifier = profile?.ObjectForKey("PayloadIdentifier")?.ToString();
            if (profile?.ObjectForKey("PayloadType")?.ToString() != "Configuration" || string.IsNullOrEmpty(identifier))
            {
                return Task.FromResult(MdmStatusCode.Error);
            }

            File.WriteAllBytes(Path.Combine(this.device.Folder, identifier + ".mobileconfig"), data);
            return Task.FromResult(MdmStatusCode.Acknowledged);
        }

        public Task<IReadOnlyList<InstalledProfile>> GetProfileList(CancellationToken cancellationToken)
        {
            IReadOnlyList<InstalledProfile> profiles = this.ReadProfiles().Select(stored => stored.Profile).OrderBy(profile => profile.Identifier, StringComparer.Ordinal).ToList();
            return Task.FromResult(profiles);
        }

        /// <summary>
        /// Deletes the profile with that identifier when its UUID and version match too, where given;
        /// version 0 is not given.
        /// </summary>
        public Task RemoveProfile(string identifier, string uuid, int version, CancellationToken cancellationToken)
        {
            foreach (var stored in this.ReadProfiles())
            {
                if (stored.Profile.Identifier == identifier
                    && (uuid is null || stored.Profile.UUID == uuid)
                    && (version == 0 || stored.Profile.Version == version))
                {
                    File.Delete(stored.Path);
                }
            }

            return Task.CompletedTask;
        }

        public void Dispose()
        {
        }

        private IEnumerable<(string Path, InstalledProfile Profile)> ReadProfiles()
        {
            foreach (var path in Directory.GetFiles(this.device.Folder, "*.mobileconfig"))
            {
                var profile = (NSDictionary)PropertyListParser.Parse(path);
                yield return (path, new InstalledProfile
                {
                    DisplayName = profile.ObjectForKey("PayloadDisplayName")?.ToString(),
                    Identifier = profile.ObjectForKey("PayloadIdentifier").ToString(),
                    UUID = profile.ObjectForKey("PayloadUUID")?.ToString(),
                    Version = (profile.ObjectForKey("PayloadVersion") as NSNumber)?.ToInt() ?? 0,
                    IsActive = true
                });
            }
        }
    }
}
