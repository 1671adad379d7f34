namespace DorveLio
{
  /// <summary>
  /// Flags of a group sent to the studio. Each is its own bit, so adding two of them gives the
  /// same as or-ing them; both turn into the int that setFlags takes.
  /// </summary>
  public struct GroupFlags
  {
    public static readonly GroupFlags luxOBJECT_GROUP_VISIBLE = 1;
    public static readonly GroupFlags luxGROUP_IS_LAYER = 2;
    public static readonly GroupFlags luxGROUP_REMOVE_UNUSED_OBJECTS = 4;

    private int value;

    public static implicit operator GroupFlags(int value)
    {
      return new GroupFlags { value = value };
    }

    public static implicit operator int(GroupFlags flags)
    {
      return flags.value;
    }
  }
}
