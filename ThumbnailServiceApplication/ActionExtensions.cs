/*
 * Wraps an action in a new delegate that adds behaviour when it is called later. ExecuteWithTries
 * retries a failing action with a pause between attempts. The TryCatch overloads catch any
 * exception and pass it to an optional handler. Building a wrapper runs nothing, and each call of
 * the returned delegate runs the original action again.
 */
using System;
using Microsoft.SharePoint;

namespace ThumbnailServiceApplication
{
    internal static class ActionExtensions
    {
        /// <summary>
        /// Blocks the calling thread for the given time by waiting on an event that is never
        /// signalled, so WaitOne always runs until its timeout.
        /// </summary>
        private static void InternalWait(int milliseconds)
        {
            using (var mre = new System.Threading.ManualResetEvent(false))
            {
                mre.WaitOne(milliseconds);
            }
        }

        /// <summary>
        /// The returned delegate calls the action until it returns without throwing or the tries
        /// run out, then rethrows the last failure with its original stack. For example, with tries
        /// 3 and 500 ms, two failures each wait 500 ms, and a third failure is rethrown at once
        /// with no wait.
        /// </summary>
        public static Action ExecuteWithTries(this Action action, int tries, int tryTimeInMilliseconds)
        {
            return () =>
                       {
                           // Each invocation gets all its tries. With tries of zero or less, the
                           // action is never run and nothing is thrown.
                           var triesLeft = tries;
                           while (triesLeft > 0)
                           {
                               try
                               {
                                   action();
                               }
                               catch
                               {
                                   // The count drops only on failure, so a success leaves through
                                   // the break below.
                                   triesLeft--;
                                   if (triesLeft <= 0)
                                   {
                                       throw;
                                   }
                                   else
                                   {
                                       // A zero or negative wait retries at once.
                                       if (tryTimeInMilliseconds > 0)
                                       {
                                           InternalWait(tryTimeInMilliseconds);
                                       }
                                       continue;
                                   }
                               }

                               // Reached only after the action has returned without throwing.
                               break;
                           }
                       };
        }

        /// <summary>
        /// Every exception from the action goes to the handler. With a null handler, the exception
        /// is silently dropped and the caller sees success.
        /// </summary>
        public static Action TryCatch(this Action action, Action<Exception> catchBlock)
        {
            return () =>
                {
                    try
                    {
                        action();
                    }
                    catch(Exception ex)
                    {
                        if(catchBlock != null)
                        {
                            catchBlock(ex);
                        }
                    }
                };
        }

        /// <summary>
        /// Same as the plain overload but for a one-argument action; the handler gets only the
        /// exception.
        /// </summary>
        public static Action<T> TryCatch<T>(this Action<T> action, Action<Exception> catchBlock)
        {
            return (item) =>
            {
                try
                {
                    action(item);
                }
                catch (Exception ex)
                {
                    if (catchBlock != null)
                    {
                        catchBlock(ex);
                    }
                }
            };
        }

        /// <summary>
        /// The handler also receives the item that failed, so a loop over many items can report
        /// which item failed and go on with the rest.
        /// </summary>
        public static Action<T> TryCatch<T>(this Action<T> action, Action<Exception, T> catchBlock)
        {
            return (item) =>
            {
                try
                {
                    action(item);
                }
                catch (Exception ex)
                {
                    if (catchBlock != null)
                    {
                        catchBlock(ex, item);
                    }
                }
            };
        }
    }
}
