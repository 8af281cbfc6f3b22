/*
 * Combinable license flags with one bit each, so kinds can be ORed, plus a three-state licensing
 * summary.
 */
using System;

namespace ThumbnailServiceApplication.Licensing {
    [Flags]
    public enum LicenseType {
        None = 0x00,
        Trial = 1,
        Limited = 1 << 1,
        People = 1 << 2,
        Server = 1 << 3,
        Multiple = 1 << 4,
    }

    public enum LicenseSummary {
        Trial,
        Licensed,
        Violation
    }
}
