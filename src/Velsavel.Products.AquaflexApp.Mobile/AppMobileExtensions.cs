/*
 * Sends each inner exception of a faulted task to the app's error reporter.
 */
using System;


namespace Velsavel.Products.AquaflexApp
{
  public static class AppMobileExtensions
  {
    public static void HandleExceptions(this System.Threading.Tasks.Task task)
    {
      if (task.IsFaulted)
      {
        foreach (Exception e in task.Exception.InnerExceptions)
        {
          try
          {
            // Reporting failures are swallowed so later exceptions still get reported.
            AppHelpers.GetErrorReporter(VelsavelApp.Current).WriteReport(e);
          }
          catch { }
        }
      }
    }
  }
}
