/*
 * Holds one location entry: connection details fixed at construction and exposed read-only, plus a
 * ping text that can change and notify bound views.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Localization;
using SolviTia.Core;

namespace SolviTia.App.ViewModels
{
    public partial class LocationRow : ObservableObject
    {
        private readonly string _label;
        private readonly ProtocolType _protocol;
        private readonly int _nodeIndex;
        private readonly string _host;
        private readonly int _port;
        public string Label => _label;
        public ProtocolType Protocol => _protocol;
        public int NodeIndex => _nodeIndex;
        public string Host => _host;
        public int Port => _port;
        /// <summary>
        /// The toolkit generates a PingDisplay property from this field that raises change
        /// notifications; it shows a string-table text until something assigns a new value.
        /// </summary>
        [ObservableProperty] private string _pingDisplay = StringTable.GetString025();

        public LocationRow(string label, ProtocolType protocol, int nodeIndex, string host, int port)
        {
            _label = label;
            _protocol = protocol;
            _nodeIndex = nodeIndex;
            _host = host;
            _port = port;
        }
    }
}
