/*
 * Caches file text and line indexes by full path in two process-wide SLRU caches of 20 entries
 * each. The line index is built from the cached text, so a line-index miss may reuse or fill the
 * text cache.
 */
using JetBrains.DocumentModel;
using JetBrains.DocumentModel.Impl;
using JetBrains.Text;

namespace JetBrains.CommandLine.DupFinder.Library.Util
{
    public static class FileContentUtil
    {
        private static readonly SlruCache<string, string> ourContent = new SlruCache<string, string>(20);
        private static readonly SlruCache<string, LineIndex> ourLineIndex = new SlruCache<string, LineIndex>(20);

        public static string GetFileContent(SourceFile source)
        {
            string fileName = source.Location.FullPath;
            string content;
            // The locks guard only the lookup and the store. The disk read runs unlocked, so reads
            // of different files can proceed in parallel.
            lock (ourContent)
                if (ourContent.Lookup(fileName, out content))
                    return content;
            content = DocumentUtil.ReadTextFromFile(source.Location, true);
            lock (ourContent)
                ourContent.Provide(fileName, content);
            return content;
        }

        public static LineIndex GetLineIndex(this SourceFile source)
        {
            string fileName = source.Location.FullPath;
            LineIndex res;
            lock (ourLineIndex)
                if (ourLineIndex.Lookup(fileName, out res))
                    return res;
            res = CreateLineIndex(source);
            lock (ourLineIndex)
                ourLineIndex.Provide(fileName, res);
            return res;
        }

        private static LineIndex CreateLineIndex(SourceFile source)
        {
            return new LineIndex(new StringBuffer(GetFileContent(source)));
        }
    }
}
