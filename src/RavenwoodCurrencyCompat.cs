using System.Collections.Generic;

namespace BelviNex {

  /// <summary>
  /// Values the Ravenwood currency in vanilla Coins, for recipes built without the currency add-on.
  /// </summary>
  internal static class RavenwoodCurrencyCompat {
    public const string CurrencyPrefix = "RWc_";
    public const int LionCoinValue = 10;

    private static readonly Dictionary<string, int> CoinValues = new Dictionary<string, int>(System.StringComparer.Ordinal) {
      { "RWc_Lion", LionCoinValue }
    };

    /// <summary>
    /// False when the name is no Ravenwood currency. True otherwise, with coins set to the amount's
    /// value, or with error set for an unknown denomination or a value past Int32.MaxValue.
    /// </summary>
    public static bool TryConvertToVanillaCoins(string currencyName, int amount, out int coins, out string error) {
      coins = 0;
      error = null;
      if (currencyName == null || !currencyName.StartsWith(CurrencyPrefix, System.StringComparison.Ordinal)) return false;

      int coinValue = GetCoinValue(currencyName);
      if (coinValue <= 0) {
        error = "unknown Ravenwood currency denomination '" + currencyName + "'.";
        return true;
      }

      long total = (long)amount * coinValue;
      if (total > int.MaxValue) {
        error = "'" + currencyName + ":" + amount + "' is worth more than Int32.MaxValue Coins.";
        return true;
      }

      coins = (int)total;
      return true;
    }

    /// <summary>
    /// Coins per unit of the denomination; 0 when it is unknown.
    /// </summary>
    public static int GetCoinValue(string currencyName) {
      int value;
      return currencyName != null && CoinValues.TryGetValue(currencyName, out value) ? value : 0;
    }
  }
}
