/// <summary>鱼群运动风格；默认Solitary。</summary>
public enum FishSchoolStyle
{
    /// <summary>
    /// Zero member, so a default-initialised value reads as Solitary.
    /// </summary>
    Solitary = 0,
    Loose = 1,
    Tight = 2
}
