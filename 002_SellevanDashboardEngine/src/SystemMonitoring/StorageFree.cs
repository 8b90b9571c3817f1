using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Sellevan.Dashboard.Engine.SystemMonitoring
{
    /// <summary>One mounted filesystem as the client reported it.</summary>
    public sealed class DriveReading
    {
        /// <summary>Where it is mounted, as the client printed it: <c>mountpoint: "/NETConfig"</c> is recorded here as <c>/NETConfig</c>.</summary>
        public string MountPoint { get; set; }

        /// <summary>The file-system type as reported, such as <c>ext2</c> or <c>tmpfs</c>.</summary>
        public string Format { get; set; }

        /// <summary>Whether the drive was ready when it was asked.</summary>
        public bool IsReady { get; set; }

        public long? TotalBytes { get; set; }

        /// <summary>Space available to an ordinary process. Usually smaller than <see cref="TotalFreeBytes"/>, because reserved blocks are subtracted from it.</summary>
        public long? AvailableBytes { get; set; }

        /// <summary>Space the superuser could still write.</summary>
        public long? TotalFreeBytes { get; set; }
    }

    /// <summary>Which drive's free space should be reported, and why.</summary>
    public sealed class StorageEstimate
    {
        /// <summary>The reading, or null when no trustworthy drive could be identified.</summary>
        public double? FreePercent { get; set; }

        /// <summary>The drive the reading came from, if one was identified at all.</summary>
        public DriveReading Drive { get; set; }

        /// <summary>Whether the path's own free-space figure agreed with the drive's.</summary>
        public bool CrossChecked { get; set; }

        /// <summary>What stopped a reading being produced, in a form that can be shown unchanged.</summary>
        public string Problem { get; set; }
    }

    /// <summary>Reports the free space of the drive that really holds a path.</summary>
    /// <remarks>
    /// <p>
    /// A path such as <c>/NETConfig</c> may be its own partition rather than
    /// part of the root, and reading <c>/</c> in that case would report the
    /// wrong drive.  The drive chosen is therefore the deepest real mount
    /// holding the path, and when the path's own free space is known the
    /// drive is trusted only if its figure agrees within one percent of its
    /// size (and at least sixteen mebibytes).
    /// </p>
    /// <p>
    /// When the path's own free space is not known, the drive is reported
    /// unconfirmed only if the path is known not to go through a symbolic
    /// link; otherwise no reading is given.
    /// </p>
    /// </remarks>
    public static class StorageFree
    {
        /// <summary>Fraction of a drive that two reported figures for the same space may differ by.</summary>
        public const double ToleranceFraction = 0.01;

        /// <summary>Smallest allowance in bytes, so that the tolerance is not too tight on a small drive.</summary>
        public const long ToleranceBytes = 16L * 1024 * 1024;

        /// <summary>File-system types that hold no stored data and are never chosen. Matched in lower case.</summary>
        public static readonly IReadOnlyList<string> IgnoredFormats = new string[]
        {
            "proc",
            "sysfs",
            "devtmpfs",
            "devpts",
            "tmpfs",
            "ramfs",
            "rootfs",
            "cgroup",
            "cgroup2",
            "debugfs",
            "tracefs",
            "securityfs",
            "pstore",
            "configfs",
            "mqueue",
            "hugetlbfs",
            "autofs",
            "binfmt_misc",
            "fusectl",
            "bpf",
            "squashfs",
            "cramfs",
            "romfs",
            "iso9660",
            "none",
        };

        /// <summary>
        /// The mounted drive that holds <paramref name="path"/>: its mount
        /// point is a prefix of the path, and among those that are it is one
        /// that is ready, real and the longest.
        /// </summary>
        /// <remarks>
        /// Longest prefix rather than mount order, because
        /// <c>mountpoint: "/"</c> is a prefix of everything; and a prefix
        /// counts only up to a slash (<c>/NETConfigs</c> is not under
        /// <c>/NETConfig</c>).
        /// </remarks>
        public static DriveReading ChooseDrive(string path, IEnumerable<DriveReading> drives)
        {
            string target = Normalise(path);
            if (target == null || drives == null)
            {
                return null;
            }
            return drives
                .Where(d => d != null && d.IsReady && Normalise(d.MountPoint) != null)
                .Where(d => d.Format == null || !IgnoredFormats.Contains(d.Format.Trim().ToLowerInvariant()))
                .Where(d => Holds(Normalise(d.MountPoint), target))
                .OrderByDescending(d => Normalise(d.MountPoint).Length)
                .FirstOrDefault();
        }

        /// <summary>
        /// Estimates the free space of the drive that holds
        /// <paramref name="path"/>, or explains why none can be reported.
        /// </summary>
        public static StorageEstimate Estimate(string path, IEnumerable<DriveReading> drives, long? pathFreeBytes, bool? pathThroughSymlink)
        {
            DriveReading drive = ChooseDrive(path, drives);
            if (drive == null)
            {
                return Fail(null, "No mounted drive holds " + (path ?? "(no path)") + ".");
            }
            // A drive missing either figure cannot give a percentage, so it fails even though it
            // was chosen.
            if (!drive.TotalBytes.HasValue || !drive.AvailableBytes.HasValue || drive.TotalBytes.Value <= 0 || drive.AvailableBytes.Value < 0)
            {
                return Fail(drive, "Drive " + drive.MountPoint + " did not report its size and free space.");
            }

            long total = drive.TotalBytes.Value;
            bool crossChecked = false;

            if (pathFreeBytes.HasValue)
            {
                // On a 100 GiB drive the allowance is about 1 GiB; below 1.6 GiB the 16 MiB floor
                // applies.
                long tolerance = Math.Max(ToleranceBytes, (long)(total * ToleranceFraction));
                // Agreement with either the available or the superuser figure counts, since the
                // path's figure may be measured either way.
                bool agrees = Math.Abs(pathFreeBytes.Value - drive.AvailableBytes.Value) <= tolerance
                    || (drive.TotalFreeBytes.HasValue && Math.Abs(pathFreeBytes.Value - drive.TotalFreeBytes.Value) <= tolerance);
                if (!agrees)
                {
                    return Fail(
                        drive,
                        string.Format(
                            CultureInfo.InvariantCulture,
                            "The path has {0} free, but drive {1} ({2}) has {3} available, so {1} is probably not the drive that holds it.",
                            Megabytes(pathFreeBytes.Value),
                            drive.MountPoint,
                            drive.Format ?? "unknown format",
                            Megabytes(drive.AvailableBytes.Value)));
                }
                crossChecked = true;
            }
            else if (pathThroughSymlink != false)
            {
                return Fail(
                    drive,
                    pathThroughSymlink == true
                        ? "The path goes through a symbolic link, and its own free space could not be read to confirm drive " + drive.MountPoint + "."
                        : "Neither the path's own free space nor whether it goes through a symbolic link could be read, so drive " + drive.MountPoint + " is not confirmed.");
            }

            return new StorageEstimate
            {
                FreePercent = Percent(total, drive.AvailableBytes),
                Drive = drive,
                CrossChecked = crossChecked,
            };
        }

        /// <summary>Free space as a percentage to one decimal place, capped at 100.</summary>
        public static double? Percent(long? totalBytes, long? availableBytes)
        {
            if (!totalBytes.HasValue || totalBytes.Value <= 0 || !availableBytes.HasValue || availableBytes.Value < 0)
            {
                return null;
            }
            // The cap guards against a drive reporting more available than its total.
            return Math.Round(Math.Min(100.0, availableBytes.Value * 100.0 / totalBytes.Value), 1);
        }

        /// <summary>A path or mount point trimmed, with forward slashes and no trailing slash; null when blank.</summary>
        internal static string Normalise(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }
            string collapsed = path.Trim().Replace('\\', '/');
            // "/" itself is left intact; "/NETConfig//" becomes "/NETConfig".
            while (collapsed.Length > 1 && collapsed.EndsWith("/", StringComparison.Ordinal))
            {
                collapsed = collapsed.Substring(0, collapsed.Length - 1);
            }
            return collapsed;
        }

        private static bool Holds(string mount, string path)
        {
            // The root holds every absolute path; a relative path is held by no mount.
            if (mount == "/")
            {
                return path.StartsWith("/", StringComparison.Ordinal);
            }
            return string.Equals(path, mount, StringComparison.Ordinal)
                || path.StartsWith(mount + "/", StringComparison.Ordinal);
        }

        private static StorageEstimate Fail(DriveReading drive, string problem)
        {
            return new StorageEstimate { FreePercent = null, Drive = drive, Problem = problem };
        }

        private static string Megabytes(long bytes)
        {
            const double BytesPerMegabyte = 1024.0 * 1024.0;
            return (bytes / BytesPerMegabyte).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
        }
    }
}
