/*
 * Names the possible Xsolla purchase outcomes, including InProgress as well as the final results.
 */
namespace BrisaTec.Ccg
{
  internal enum XsollaPurchaseResultT
  {
    Cancelled,
    InProgress,
    Failed,
    Succeeded,
  }
}
