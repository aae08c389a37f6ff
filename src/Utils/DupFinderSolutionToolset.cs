/*
 * Supplies the solution's build tool, which is the highest one the container offers for an empty
 * environment, chosen once at construction. The Changed signal lives for the given lifetime, and
 * this class never raises it or replaces the tool.
 */
using JetBrains.Application.Components;
using JetBrains.DataFlow;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.BuildTools;

namespace JetBrains.CommandLine.DupFinder.Utils
{
    [SolutionInstanceComponent]
    public class DupFinderSolutionToolset : ISolutionToolset, IHideImplementation<DefaultSolutionToolsetStub>
    {
        public DupFinderSolutionToolset(Lifetime lifetime, BuildToolContainer buildToolContainer)
        {
            Changed = new SimpleSignal(lifetime, "DupFinderSolutionToolset::Changed");
            CurrentBuildTool = buildToolContainer.GetHighest(BuildToolEnvironment.EmptyEnvironment);
        }

        public IBuildTool CurrentBuildTool { get; private set; }

        public ISimpleSignal Changed { get; private set; }
    }
}
