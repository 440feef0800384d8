// Stand-in for SmartConnector's EWS server: servers and their value items are kept in memory, by name, for the life of the process.
using System;
using System.Collections.Generic;
using Ews.Common;
using Mongoose.Ews.Server.Data.Shared;

namespace Mongoose.Ews.Server.Data
{
    public class EwsServer
    {
        public string Name { get; set; }
        public string Address { get; set; }
        public string Realm { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public bool IsRunning { get; set; }
        public bool IsAutoStart { get; set; }
        public bool AllowCookies { get; set; }
        public int PageSize { get; set; }
        public string RootContainerItemAlternateId { get; set; }
        public string RootContainerItemDescription { get; set; }
        public EwsServerMethods SupportedMethods { get; set; }
        public List<EwsValueItem> ValueItems { get; } = new List<EwsValueItem>();
    }

    public class EwsValueItem
    {
        public string AlternateId { get; set; }
        public string Name { get; set; }
        public object Value { get; set; }
        public EwsValueStateEnum State { get; set; }
    }

    public class EwsServerDataAdapter : IDisposable
    {
        /// <summary>
        /// Servers live only in this dictionary and are gone when the process ends, unlike
        /// SmartConnector, which keeps its EWS servers in its database.
        /// </summary>
        private static readonly Dictionary<string, EwsServer> Servers = new Dictionary<string, EwsServer>();

        private EwsServerDataAdapter(EwsServer server)
        {
            Server = server;
        }

        public EwsServer Server { get; }

        public IEnumerable<EwsValueItem> ValueItems => Server.ValueItems;

        public static EwsServerDataAdapter ConnectExisting(string serverName, string userName, string password)
        {
            lock (Servers)
            {
                if (!Servers.TryGetValue(serverName, out var server) || server.UserName != userName || server.Password != password)
                {
                    throw new ApplicationException($"Could not connect to EWS server '{serverName}'.");
                }
                return new EwsServerDataAdapter(server);
            }
        }

        public static EwsServerDataAdapter ConnectNew(string serverName, string address, string realm, string userName, string password, bool isAutoStart, bool allowCookies)
        {
            var server = new EwsServer { Name = serverName, Address = address, Realm = realm, UserName = userName, Password = password, IsAutoStart = isAutoStart, AllowCookies = allowCookies };
            lock (Servers)
            {
                Servers[serverName] = server;
            }
            return new EwsServerDataAdapter(server);
        }

        public void StartServer() => Server.IsRunning = true;
        public void ModifyServerIsAutoStart(bool value) => Server.IsAutoStart = value;
        public void ModifyServerAllowCookies(bool value) => Server.AllowCookies = value;
        public void ModifyServerPageSize(int value) => Server.PageSize = value;
        public void ModifyServerRootContainerItemAlternateId(string value) => Server.RootContainerItemAlternateId = value;
        public void ModifyServerRootContainerItemDescription(string value) => Server.RootContainerItemDescription = value;
        public void ModifyServerSupportedMethods(EwsServerMethods value) => Server.SupportedMethods = value;

        /// <summary>
        /// The description, type, writeable, forceable and unit arguments are ignored here, and the
        /// item starts with no value; SmartConnector stores them on the item.
        /// </summary>
        public EwsValueItem AddValueItem(string alternateId, string name, string description, EwsValueTypeEnum type,
            EwsValueWriteableEnum writeable, EwsValueForceableEnum forceable, EwsValueStateEnum state, string unit)
        {
            var item = new EwsValueItem { AlternateId = alternateId, Name = name, State = state };
            Server.ValueItems.Add(item);
            return item;
        }

        public void ModifyValueItemValue(EwsValueItem item, object value, EwsValueStateEnum state)
        {
            item.Value = value;
            item.State = state;
        }

        public void Dispose()
        {
        }
    }
}

namespace Mongoose.Ews.Server.Data.Shared
{
    public class EwsServerMethods
    {
        public bool AcknowledgeAlarmEvents { get; set; }
        public bool ForceValues { get; set; }
        public bool GetAlarmEventTypes { get; set; }
        public bool GetAlarmEvents { get; set; }
        public bool GetAlarmHistory { get; set; }
        public bool GetEnums { get; set; }
        public bool GetHierarchicalInformation { get; set; }
        public bool GetUpdatedAlarmEvents { get; set; }
        public bool UnforceValues { get; set; }
        public bool GetContainerItems { get; set; }
        public bool GetHistory { get; set; }
        public bool GetItems { get; set; }
        public bool GetNotification { get; set; }
        public bool GetValues { get; set; }
        public bool GetWebServiceInformation { get; set; }
        public bool Renew { get; set; }
        public bool SetValues { get; set; }
        public bool Subscribe { get; set; }
        public bool Unsubscribe { get; set; }
    }
}

namespace Ews.Common
{
    public enum EwsValueTypeEnum { Boolean, String }
    public enum EwsValueWriteableEnum { ReadOnly }
    public enum EwsValueForceableEnum { NotForceable }
    public enum EwsValueStateEnum { Uncertain, Good }
}
