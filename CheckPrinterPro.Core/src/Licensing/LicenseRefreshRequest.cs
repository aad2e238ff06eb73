/*
 * Identifies an existing activation and the device, product and app build asking to renew it.
 */
using System;

namespace CheckPrinterPro.Core.Licensing;

public sealed record LicenseRefreshRequest(
    Guid ActivationId,
    string ProductId,
    int MajorVersion,
    Guid DeviceId,
    string ApplicationVersion);
