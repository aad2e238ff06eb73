/*
 * Names the activation to release and the device it was made for.
 */
using System;

namespace CheckPrinterPro.Core.Licensing;

public sealed record LicenseDeactivationRequest(
    Guid ActivationId,
    Guid DeviceId);
