using Avalonia.Data.Converters;
using QuaroDor._01_Classes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using Path = System.IO.Path;
using File = System.IO.File;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Reactive;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace QuaroDor._01_Classes
{
    #region Account List Class
    public class AccountList
    {
        public int SerialNumber { get; set; }
        public string AccountName { get; set; }
        public string StartingBalance { get; set; }
        public string CurrentBalance { get; set; }
    }
    #endregion
}
