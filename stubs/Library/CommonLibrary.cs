// Stand-in for the maker's PELDEBEX.Library.CommonLibrary helper library: timed lock, e-mail
// direction and HTML text holder (see README).
using System;
using System.Threading;

namespace PELDEBEX.Library.CommonLibrary
{
    // Monitor lock that gives up with an exception instead of waiting forever.
    public static class TimedLock
    {
        private static readonly TimeSpan m_timeout = TimeSpan.FromSeconds(10);

        public static IDisposable Lock(object o)
        {
            if (!Monitor.TryEnter(o, m_timeout))
            {
                throw new TimeoutException("Timed out waiting for a lock.");
            }
            return new Releaser(o);
        }

        private sealed class Releaser : IDisposable
        {
            private object m_target;

            public Releaser(object target)
            {
                m_target = target;
            }

            public void Dispose()
            {
                object target = Interlocked.Exchange(ref m_target, null);
                if (target != null)
                {
                    Monitor.Exit(target);
                }
            }
        }
    }

    public enum EmailDirection
    {
        Incoming,
        Outgoing
    }

    public class HtmlTextItem
    {
        public HtmlTextItem(string html)
        {
            Html = html;
        }

        public string Html { get; private set; }
    }
}
