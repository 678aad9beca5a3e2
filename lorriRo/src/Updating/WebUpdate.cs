/*
 * Defines two event-argument types for updating. One reports that a component finished, pairing it
 * with its DownloadResult. The other reports progress as byte counts for the whole download and
 * for the current item, together with the IComponent being fetched.
 */
using System;
using System.Net.Sockets;
using System.Net.NetworkInformation;




namespace lorriRo.Updating
{
    class ComponentCompletionEventArgs<TComponent> : EventArgs
    {
        public TComponent Component;
        public DownloadResult Result;
        public ComponentCompletionEventArgs(TComponent component, DownloadResult result)
        {
            Component = component;
            Result = result;
        }
    }


    class DownloadComponentEventArgs : EventArgs
    {
        /// <summary>
        /// The totals span the whole download, while ItemLength and ItemReceived cover only
        /// Component.
        /// </summary>
        public long TotalLength;
        public long TotalReceived;

        public IComponent Component;

        public long ItemLength;
        public long ItemReceived;

        public DownloadComponentEventArgs(long totalLength, long totalReceived, IComponent component, long itemLength, long itemReceived)
        {
            this.TotalLength = totalLength;
            this.TotalReceived = totalReceived;
            this.Component = component;

            this.ItemLength = itemLength;
            this.ItemReceived = itemReceived;
        }
    }
}
