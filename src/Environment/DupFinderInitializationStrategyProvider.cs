/*
 * Environment component that supplies the default initialization strategy, ignoring the given
 * lifetime and creating a new strategy on each call.
 */
using System;
using JetBrains.Application.Components;
using JetBrains.Application.Environment;
using JetBrains.Application.Environment.Components;
using JetBrains.DataFlow;

namespace JetBrains.CommandLine.DupFinder.Environment
{
  [EnvironmentComponent]
  class DupFinderInitializationStrategyProvider : InitializationStrategyProvider
  {
    public override IInitializationStrategy InitializationStrategy(Lifetime lifetime)
    {
      return new InitializationStrategyDefault();
    }
  }
}
