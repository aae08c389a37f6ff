/*
 * Writes a PSI tree as text for debugging, one line per node. Each line has two spaces of indent
 * per depth level, the node's type name, its structural cost and its string form. DumpPsi prints
 * the root with a "> " prefix, then visits every descendant, since no subtree is skipped and
 * processing never stops early.
 */
using System.IO;
using JetBrains.CommandLine.DupFinder.Library.Cost;
using JetBrains.ReSharper.Psi;
using JetBrains.ReSharper.Psi.Tree;

namespace JetBrains.CommandLine.DupFinder.Library.Util
{
    public static class PsiDumper
    {
        private class VisitNode : IRecursiveElementProcessor
        {
            private readonly IDupLanguageService myService;
            private readonly TextWriter myWriter;
            private int myLevel;

            public VisitNode(IDupLanguageService service, TextWriter writer)
            {
                myService = service;
                myWriter = writer;
            }

            public bool InteriorShouldBeProcessed(ITreeNode element)
            {
                return true;
            }

            public void ProcessBeforeInterior(ITreeNode element)
            {
                // Nodes whose type is named Whitespace are not printed but still deepen the level,
                // so any children they have are indented one step further.
                if (element.GetType().Name != "Whitespace")
                    PrintElement(element);

                myLevel++;
            }

            public void ProcessAfterInterior(ITreeNode element)
            {
                myLevel--;
            }

            public bool ProcessingIsFinished
            {
                get { return false; }
            }

            public void PrintElement(ITreeNode node)
            {
                for (int i = 0; i < myLevel; i++)
                {
                    myWriter.Write("  ");
                }
                var cost = StructuralCostFunction.Instance.GetCost(myService, node);
                myWriter.Write("{0} {1} {2}", node.GetType().Name, cost, node);
                myWriter.WriteLine();
            }
        }

        /// <summary>
        /// The root is printed at level 0 outside the visitor. Its direct children therefore also
        /// print at level 0, and its grandchildren at two spaces.
        /// </summary>
        public static void DumpPsi(ITreeNode node, TextWriter writer)
        {
            var service = LanguageManager.Instance.TryGetService<IDupLanguageService>(node.Language);
            var visitNode = new VisitNode(service, writer);
            writer.Write("> ");
            visitNode.PrintElement(node);
            node.ProcessDescendants(visitNode);
        }
    }
}
