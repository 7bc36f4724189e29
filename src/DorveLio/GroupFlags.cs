using System;

namespace DorveLio
{
  /// <summary>
  /// Flags of a group in the renderer's scene, one bit each, passed to setFlags.
  /// </summary>
  [Flags]
  enum GroupFlags
  {
    luxGROUP_SKIP = 1,
    luxGROUP_NOT_LONG_LIVE = 2,
    luxGROUP_NOT_VISIBLE_TO_CAMERA = 4,
    luxGROUP_REMOVE_UNUSED_OBJECTS = 8
  }
}
