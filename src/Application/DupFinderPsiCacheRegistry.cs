/*
 * Replaces PsiCacheRegistry with an empty registry. Every collection starts empty, and GetPsiCache
 * returns default(T), which is null for reference types, so components asking this registry for a
 * cache get none.
 */
using System.Collections.Generic;
using JetBrains.Application.Components;
using JetBrains.DataFlow;
using JetBrains.ReSharper.Psi;
using JetBrains.ReSharper.Psi.Caches;

namespace JetBrains.CommandLine.DupFinder.Application
{
  [PsiComponent]
  public class DupFinderPsiCacheRegistry : IHideImplementation<PsiCacheRegistry>, IPsiCacheRegistry
  {
    public T GetPsiCache<T>() where T : IPsiCache
    {
      return default(T);
    }

    public ViewableCollection<ICache> ActiveCaches { get; private set; }
    public ViewableCollection<ICache> ResolveCaches { get; private set; }
    public ViewableCollection<IBackgroundCache> BackgroundCaches { get; private set; }
    public IEnumerable<IPsiCache> InvalidatingPsiCaches { get; private set; }

    /// <summary>
    /// The viewable collections are bound to the lifetime passed in.
    /// </summary>
    public DupFinderPsiCacheRegistry(Lifetime lifetime)
    {
      ActiveCaches = new ViewableCollection<ICache>(lifetime);
      ResolveCaches = new ViewableCollection<ICache>(lifetime);
      BackgroundCaches = new ViewableCollection<IBackgroundCache>(lifetime);
      InvalidatingPsiCaches = new List<IPsiCache>();
    }
  }
}
