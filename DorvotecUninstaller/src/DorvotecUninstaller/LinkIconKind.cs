/*
 * Two icon kinds, Globe and GitHub, for choosing which icon a link shows.
 */
namespace DorvotecUninstaller {
    internal enum LinkIconKind { Globe, GitHub }
}
