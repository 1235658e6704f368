namespace Game
{
  /// <summary>
  /// How the map is turned when it is drawn isometrically; each value is -1 while the view is not so. The map of this game is drawn straight.
  /// </summary>
  public static class IsometricPosition
  {
    /// <summary>
    /// Mutable statics; -1 must stay the marker for "not isometric".
    /// </summary>
    public static int DiagonalOnly = -1, OrthogonalOnly = -1, SwappedAxes = -1, OpposingYAxes = -1;
  }
}
