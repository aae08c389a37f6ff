/*
 * Parses a source file into a PSI tree through its language's dup service and caches up to 20
 * trees by full path. GetParsedFile is called from parallel hashing jobs, so cache access is
 * locked while parsing itself runs outside the lock. ParseFile returns null at the first missing
 * piece: unknown language, no dup service, no language service, no text or a failed parse. A null
 * result is passed to the cache like any other.
 */
using JetBrains.ProjectModel;
using JetBrains.ReSharper.Psi;
using JetBrains.ReSharper.Psi.ExtensionsAPI.Tree;
using JetBrains.ReSharper.Psi.Modules;
using JetBrains.ReSharper.Psi.Tree;
using JetBrains.Text;
using JetBrains.Util.Logging;

namespace JetBrains.CommandLine.DupFinder.Library.Util
{
    [SolutionComponent]
    public class FileParser
    {
        private readonly ISolution mySolution;
        private readonly LanguageManager myLanguageManager;
        private readonly ProjectFileExtensions myProjectFileExtensions;
        private readonly EmptyPsiModule myEmptyPsiModule;
        private readonly SlruCache<string, IFile> myPsi = new SlruCache<string, IFile>(20);

        public FileParser(ISolution solution, LanguageManager languageManager, ProjectFileExtensions projectFileExtensions)
        {
            mySolution = solution;
            myLanguageManager = languageManager;
            myProjectFileExtensions = projectFileExtensions;
            myEmptyPsiModule = new EmptyPsiModule(mySolution);
        }

        public IFile GetParsedFile(SourceFile source)
        {
            string fileName = source.Location.FullPath;

            IFile parsedFile;
            lock (myPsi)
                if (myPsi.Lookup(fileName, out parsedFile))
                    return parsedFile;

            parsedFile = ParseFile(source);

            lock (myPsi)
                myPsi.Provide(fileName, parsedFile);

            return parsedFile;
        }

        private IFile ParseFile(SourceFile source)
        {
            var language = myProjectFileExtensions.GetPsiLanguageByFile(source.Location);
            if (language == null)
                return null;

            var service = myLanguageManager.TryGetService<IDupLanguageService>(language);
            if (service == null)
                return null;
            var languageService = language.LanguageService();

            if (languageService == null)
                return null;
            string content = FileContentUtil.GetFileContent(source);
            if (content == null)
                return null;
            IFile file = service.ParseFile(mySolution, new StringBuffer(content));
            if (file == null)
                return null;

            // Attaches the tree, parsed from plain text, to the empty PSI module created in the
            // constructor.
            file.CreateSandBoxFor(myEmptyPsiModule);
            return file;
        }
    }
}
