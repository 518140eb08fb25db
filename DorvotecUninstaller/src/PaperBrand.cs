/// <summary>
/// Display strings shared by the dialog; the Korean variants sit beside their English counterparts.
/// </summary>
internal static class PaperBrand {
    public const string Title = "Dorvotec";
    public const string TitleKo = "페이퍼다나";
    public const string TaglineKo = "인문학 공부를 위한 논문 관리 앱";
    public const string Description = "Dorvotec: A Local Paper Management App for Humanities";
    public const string DescriptionKo = "페이퍼다나: 인문학 공부를 위한 논문 관리 앱";
    public const string ShortcutDescription = "페이퍼다나 - 인문학 공부를 위한 논문 관리 앱";
    public const string CompanyKo = "샘플상사";
    public const string Copyright = "© 2026 샘플상사";
    public const string HomepageUrl = "https://app-homepage.example";
    public const string RepoUrl = "https://github.com/sample-org/sample-repo";
}
