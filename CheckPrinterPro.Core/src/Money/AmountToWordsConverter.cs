/*
 * Converts an amount into check-style words. Whole dollars are spelled out by millions, thousands
 * and the remainder, and cents are written as a two-digit fraction over 100. For example, 1234.5
 * becomes "One Thousand Two Hundred Thirty-Four and 50/100 Dollars".
 */
namespace CheckPrinterPro.Core.Money;

public static class AmountToWordsConverter
{
 private static readonly string[] Ones = [
  "Zero","One","Two","Three","Four","Five","Six","Seven","Eight","Nine","Ten","Eleven","Twelve","Thirteen","Fourteen","Fifteen","Sixteen","Seventeen","Eighteen","Nineteen"];
 private static readonly string[] Tens = [
  "","","Twenty","Thirty","Forty","Fifty","Sixty","Seventy","Eighty","Ninety"];

 public static string ToCheckWords(decimal amount)
 {
  if (amount < 0 || amount > 999_999_999.99m) throw new ArgumentOutOfRangeException(nameof(amount));
  // Rounding to two places first keeps cents whole and below 100; for example, 0.995 becomes 1.00,
  // so dollars is 1 and cents is 0.
  amount = decimal.Round(amount, 2, MidpointRounding.AwayFromZero);
  var dollars = decimal.ToInt64(decimal.Truncate(amount));
  var cents = decimal.ToInt32((amount - dollars) * 100m);
  return $"{ToWords(dollars)} and {cents.ToString("00", System.Globalization.CultureInfo.InvariantCulture)}/100 Dollars";
 }

 private static string ToWords(long value)
 {
  if (value == 0) return Ones[0];
  var parts = new List<string>();
  // Each scale removes its part from value by ref. For example, 2,005,017 gives "Two Million",
  // then "Five Thousand", then "Seventeen".
  AppendScale(parts, ref value, 1_000_000, "Million");
  AppendScale(parts, ref value, 1_000, "Thousand");
  if (value > 0) parts.Add(BelowThousand((int)value));
  return string.Join(' ', parts);
 }

 private static void AppendScale(List<string> parts, ref long value, int scale, string name)
 {
  if (value < scale) return;
  parts.Add(BelowThousand((int)(value / scale)) + " " + name);
  value %= scale;
 }

 private static string BelowThousand(int value)
 {
  var parts = new List<string>();
  if (value >= 100) { parts.Add(Ones[value / 100] + " Hundred"); value %= 100; }
  if (value >= 20)
  {
   var item = Tens[value / 10];
   // Compound tens are hyphenated, as in Forty-Two, while exact tens such as Forty stand alone.
   if (value % 10 != 0) item += "-" + Ones[value % 10];
   parts.Add(item);
  }
  else if (value > 0) parts.Add(Ones[value]);
  return string.Join(' ', parts);
 }
}
