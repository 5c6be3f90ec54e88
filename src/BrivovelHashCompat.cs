namespace BelviNex {

  /// <summary>
  /// Stable managed hash helper.
  /// </summary>
  internal static class BrivovelHashCompat {

    /// <summary>
    /// A null value maps to 0 instead of throwing; this differs from the default string hash, which
    /// is not stable across runs.
    /// </summary>
    public static int StableHash(string value) {
      if (value == null) return 0;
      return value.GetStableHashCode();
    }
  }
}
