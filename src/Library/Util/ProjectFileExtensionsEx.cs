/*
 * Maps a file path to its primary PSI language through the project file type. It returns null when
 * either the file type or the language is unknown.
 */
using JetBrains.Annotations;
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Psi;
using JetBrains.Util;

namespace JetBrains.CommandLine.DupFinder.Library.Util
{
    public static class ProjectFileExtensionsEx
    {
        [CanBeNull]
        public static PsiLanguageType GetPsiLanguageByFile(this ProjectFileExtensions projectFileExtensions, FileSystemPath file)
        {
            var type = projectFileExtensions.GetFileType(file);
            if (type.Is<UnknownProjectFileType>())
                return null;

            var language = PsiProjectFileTypeCoordinator.Instance.GetPrimaryPsiLanguageType(type);
            return language.Is<UnknownLanguage>() ? null : language;
        }
    }
}
