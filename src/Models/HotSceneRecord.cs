namespace evvoVel.Models;

/// <summary>
/// 已保存到「我的场景库」的热门包名称记录。
/// </summary>
public sealed class HotSceneRecord
{
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// 用户在热门场景页标记的置顶条目。
    /// </summary>
    public bool IsPinned { get; set; }
}
