namespace CheckPrinterPro.Core.Printing;

/// <summary>
/// Offsets are per printer; CalibrationVersion records which calibration scheme produced them.
/// </summary>
public sealed record PrinterProfile(
 string ProfileName,
 string PrinterName,
 float HorizontalOffset,
 float VerticalOffset,
 float MicrHorizontalOffset,
 float MicrVerticalOffset,
 string PaperSize,
 PaperOrientation Orientation,
 DateTimeOffset? LastCalibratedAt,
 int CalibrationVersion)
{
 public const int CurrentCalibrationVersion = 1;

 public static PrinterProfile Default => DefaultFor(string.Empty);

 /// <summary>
 /// Named after the printer, with zero offsets, Letter portrait and no calibration time, stamped
 /// with the current calibration version.
 /// </summary>
 public static PrinterProfile DefaultFor(string printerName) => new(
  printerName,
  printerName,
  0,
  0,
  0,
  0,
  "Letter",
  PaperOrientation.Portrait,
  null,
  CurrentCalibrationVersion);
}
