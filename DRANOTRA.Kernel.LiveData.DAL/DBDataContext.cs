/*
 * Maps four live data tables to classes for LINQ to SQL and provides a context that opens them.
 * DBDataContext builds its connection from configuration or takes one from the caller, and it uses
 * the shared attribute mapping source unless a caller passes another. The table properties return
 * the context's tables for UserPhoto, SignInInfo, UserStat and MessageStat, whose column
 * attributes tell LINQ to SQL how each field maps to a column. Each entity raises PropertyChanging
 * before a field changes and PropertyChanged after it, and only when the new value differs; the
 * change tracker uses these events to find what SubmitChanges must write.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Data.Linq;
using System.Configuration;
using System.Data.Linq.Mapping;

namespace DRANOTRA.Kernel.LiveData.DAL
{
    /// <summary>
    /// LINQ to SQL context for the live data database, with attribute-based mapping.
    /// </summary>
    [Database(Name = "LI.LiveData")]
    public class DBDataContext : DataContext
    {
        /// <summary>
        /// Shared by all instances so that the attribute metadata is read only once.
        /// </summary>
        private static System.Data.Linq.Mapping.MappingSource mappingSource = new AttributeMappingSource();

        /// <summary>
        /// Needs a "LiveDataConnectionString" entry in the configuration file; without it this
        /// constructor throws before the base call.
        /// </summary>
        public DBDataContext() :

            base(CreateConnection(), mappingSource)
        {
        }

        /// <summary>
        /// The entry's providerName picks the ADO.NET provider through DbProviderFactories.
        /// </summary>
        private static IDbConnection CreateConnection()
        {
            var entry = ConfigurationManager.ConnectionStrings["LiveDataConnectionString"];
            // GetFactory looks up the entry's providerName among the registered ADO.NET providers
            // and throws when no provider has that name, so a typo there fails every parameterless
            // construction.
            var connection = DbProviderFactories.GetFactory(entry.ProviderName).CreateConnection();
            // The factory returns a closed connection with no connection string, so the string has
            // to be set here before the context can open it.
            connection.ConnectionString = entry.ConnectionString;
            return connection;
        }

        /// <summary>
        /// Skips the configuration entry; the string goes straight to LINQ to SQL, which accepts a
        /// connection string, a server name or a database file path.
        /// </summary>
        public DBDataContext(string connection) :

            base(connection, mappingSource)
        {
        }

        /// <summary>
        /// Also skips the configuration entry; the caller builds the connection and chooses the
        /// provider.
        /// </summary>
        public DBDataContext(IDbConnection connection) :

            base(connection, mappingSource)
        {
        }

        /// <summary>
        /// The parameter hides the static mappingSource field, so the caller's mapping source is
        /// used instead of the attribute one, for example an XML mapping.
        /// </summary>
        public DBDataContext(string connection, MappingSource mappingSource) :

            base(connection, mappingSource)
        {
        }

        /// <summary>
        /// Same as above for a ready connection, which again hides the static field.
        /// </summary>
        public DBDataContext(IDbConnection connection, MappingSource mappingSource) :

            base(connection, mappingSource)
        {
        }

        /// <summary>
        /// GetTable returns the context's table for this type, and the same table each time.
        /// Queries built on it run only when enumerated, and inserts and deletes on it wait for
        /// SubmitChanges.
        /// </summary>
        public Table<UserPhoto> UserPhotos
        {
            get
            {
                return GetTable<UserPhoto>();
            }
        }

        /// <summary>
        /// Only the identity Id is the key here, so nothing in the mapping stops two rows from
        /// having the same SIP URI, device id and device type.
        /// </summary>
        public Table<SignInInfo> SignInInfos
        {
            get
            {
                return GetTable<SignInInfo>();
            }
        }

        /// <summary>
        /// Rows only grow; each inserted snapshot gets its own generated Id.
        /// </summary>
        public Table<UserStat> UserStats
        {
            get
            {
                return GetTable<UserStat>();
            }
        }

        /// <summary>
        /// Same pattern as UserStats, for message counts.
        /// </summary>
        public Table<MessageStat> MessageStats
        {
            get
            {
                return GetTable<MessageStat>();
            }
        }
    }

    /// <summary>
    /// One row per user, keyed by SIP URI. It holds the required small photo and an optional large
    /// one.
    /// </summary>
    [global::System.Data.Linq.Mapping.TableAttribute(Name="dbo.UserPhoto")]
    public class UserPhoto : INotifyPropertyChanging, INotifyPropertyChanged
    {
        /// <summary>
        /// A single reused instance. The changing event does not say which property is about to
        /// change.
        /// </summary>
        private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(String.Empty);

        /// <summary>
        /// Storage names this field, so when LINQ to SQL loads a row it writes the field directly
        /// and no change events fire.
        /// </summary>
        private string _SipUri;
        
        private global::System.Data.Linq.Binary _Picture;
        
        private global::System.Data.Linq.Binary _LargePicture;

        /// <summary>
        /// LINQ to SQL needs this parameterless constructor to create entities when it reads rows.
        /// </summary>
        public UserPhoto()
        {
        }

        /// <summary>
        /// The primary key, so SetUserImage and SetLargeImage expect at most one row per SIP URI.
        /// </summary>
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_SipUri", DbType="NVarChar(256) NOT NULL", CanBeNull=false, IsPrimaryKey=true)]
        public string SipUri
        {
            get
            {
                return this._SipUri;
            }
            set
            {
                // Skipping unchanged values keeps the change tracker from marking the entity dirty
                // for no reason.
                if ((this._SipUri != value))
                {
                    this.SendPropertyChanging();
                    // Once a loaded UserPhoto is tracked, changing its SipUri key makes
                    // SubmitChanges throw, because LINQ to SQL does not allow a change to an
                    // object's identity member.
                    this._SipUri = value;
                    this.SendPropertyChanged("SipUri");
                }
            }
        }

        /// <summary>
        /// UpdateCheck.Never leaves this large column out of the optimistic concurrency WHERE
        /// clause, so the last writer wins for the photo.
        /// </summary>
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Picture", DbType="Image NOT NULL", CanBeNull=false, UpdateCheck=UpdateCheck.Never)]
        public global::System.Data.Linq.Binary Picture
        {
            get
            {
                return this._Picture;
            }
            set
            {
                // Binary overloads != to compare contents, so assigning a new byte array with the
                // same bytes raises no events and leaves the row clean. A byte[] passed in by a
                // caller converts to Binary implicitly.
                if ((this._Picture != value))
                {
                    this.SendPropertyChanging();
                    this._Picture = value;
                    this.SendPropertyChanged("Picture");
                }
            }
        }

        /// <summary>
        /// Nullable, unlike Picture. Also excluded from concurrency checks.
        /// </summary>
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_LargePicture", DbType="Image", UpdateCheck=UpdateCheck.Never)]
        public global::System.Data.Linq.Binary LargePicture
        {
            get
            {
                return this._LargePicture;
            }
            set
            {
                // A null compared with a null is equal, so setting null twice raises events only
                // the first time; on submit a null writes NULL to the column.
                if ((this._LargePicture != value))
                {
                    this.SendPropertyChanging();
                    this._LargePicture = value;
                    this.SendPropertyChanged("LargePicture");
                }
            }
        }

        /// <summary>
        /// When the entity is tracked, the context subscribes to this event so that it copies the
        /// original values only for entities about to change.
        /// </summary>
        public event PropertyChangingEventHandler PropertyChanging;
        
        /// <summary>
        /// The change tracker does not need this event; it tells other observers which property now
        /// has a new value.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Must be raised before the field changes, so that the change tracker can snapshot the
        /// original values.
        /// </summary>
        protected virtual void SendPropertyChanging()
        {
            // An entity built with an object initializer and not yet attached has no handler, so
            // setting its properties raises nothing. DataAccess builds its new rows this way
            // before it calls InsertOnSubmit.
            if ((this.PropertyChanging != null))
            {
                this.PropertyChanging(this, emptyChangingEventArgs);
            }
        }
        
        protected virtual void SendPropertyChanged(String propertyName)
        {
            if ((this.PropertyChanged != null))
            {
                // A new args object is made on each call because it carries the property name,
                // unlike the shared changing args.
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }

    /// <summary>
    /// One row per signed-in device: SIP URI, device id and type, the ticket the device signed in
    /// with, and its push callback URI.
    /// </summary>
    [global::System.Data.Linq.Mapping.TableAttribute(Name="dbo.SignInInfo")]
    public class SignInInfo : INotifyPropertyChanging, INotifyPropertyChanged
    {
        /// <summary>
        /// Shared for the same reason as in UserPhoto: the changing event names no property.
        /// </summary>
        private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(String.Empty);
        
        private int _Id;
        
        private string _SipUri;
        
        private string _DeviceId;
        
        private string _DeviceType;
        
        private string _Ticket;
        
        private string _CallbackUri;
        
        private string _DeviceVersion;
        
        public SignInInfo()
        {
        }

        /// <summary>
        /// IsDbGenerated with AutoSync.OnInsert means a new SignInInfo holds Id 0 until
        /// SubmitChanges inserts it, and then LINQ to SQL reads the identity value back into Id.
        /// For example, an insert that gets identity 57 leaves Id set to 57.
        /// </summary>
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Id", AutoSync=AutoSync.OnInsert, DbType="Int NOT NULL IDENTITY", IsPrimaryKey=true, IsDbGenerated=true)]
        public int Id
        {
            get
            {
                return this._Id;
            }
            set
            {
                if ((this._Id != value))
                {
                    this.SendPropertyChanging();
                    this._Id = value;
                    this.SendPropertyChanged("Id");
                }
            }
        }

        /// <summary>
        /// Not a key in this table, so one SIP URI can have a row for each device.
        /// </summary>
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_SipUri", DbType="NVarChar(256) NOT NULL", CanBeNull=false)]
        public string SipUri
        {
            get
            {
                return this._SipUri;
            }
            set
            {
                if ((this._SipUri != value))
                {
                    this.SendPropertyChanging();
                    this._SipUri = value;
                    this.SendPropertyChanged("SipUri");
                }
            }
        }

        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_DeviceId", DbType="NVarChar(256) NOT NULL", CanBeNull=false)]
        public string DeviceId
        {
            get
            {
                return this._DeviceId;
            }
            set
            {
                if ((this._DeviceId != value))
                {
                    this.SendPropertyChanging();
                    this._DeviceId = value;
                    this.SendPropertyChanged("DeviceId");
                }
            }
        }

        /// <summary>
        /// Stored as text. DataAccess writes and searches with deviceType.ToString(), the enum
        /// member name, so a renamed enum member no longer matches existing rows. The column holds
        /// at most 50 characters.
        /// </summary>
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_DeviceType", DbType="NVarChar(50) NOT NULL", CanBeNull=false)]
        public string DeviceType
        {
            get
            {
                return this._DeviceType;
            }
            set
            {
                if ((this._DeviceType != value))
                {
                    this.SendPropertyChanging();
                    this._DeviceType = value;
                    this.SendPropertyChanged("DeviceType");
                }
            }
        }

        /// <summary>
        /// DataAccess finds a row by ticket with Single(), which throws when two rows share a
        /// ticket. The mapping does not stop that from happening.
        /// </summary>
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Ticket", DbType="NVarChar(256) NOT NULL", CanBeNull=false)]
        public string Ticket
        {
            get
            {
                return this._Ticket;
            }
            set
            {
                if ((this._Ticket != value))
                {
                    this.SendPropertyChanging();
                    this._Ticket = value;
                    this.SendPropertyChanged("Ticket");
                }
            }
        }

        /// <summary>
        /// Nullable, so a row can exist without a push channel; GetChannelUri skips rows where this
        /// is null.
        /// </summary>
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_CallbackUri", DbType="NVarChar(1024)")]
        public string CallbackUri
        {
            get
            {
                return this._CallbackUri;
            }
            set
            {
                if ((this._CallbackUri != value))
                {
                    this.SendPropertyChanging();
                    this._CallbackUri = value;
                    this.SendPropertyChanged("CallbackUri");
                }
            }
        }

        /// <summary>
        /// Nullable. SignInUser overwrites it with whatever value the caller passes, null included.
        /// </summary>
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_DeviceVersion", DbType="NVarChar(50)")]
        public string DeviceVersion
        {
            get
            {
                return this._DeviceVersion;
            }
            set
            {
                if ((this._DeviceVersion != value))
                {
                    this.SendPropertyChanging();
                    this._DeviceVersion = value;
                    this.SendPropertyChanged("DeviceVersion");
                }
            }
        }

        public event PropertyChangingEventHandler PropertyChanging;
        
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Same contract as UserPhoto: it fires before the field is assigned, with no property
        /// name.
        /// </summary>
        protected virtual void SendPropertyChanging()
        {
            if ((this.PropertyChanging != null))
            {
                this.PropertyChanging(this, emptyChangingEventArgs);
            }
        }
        
        protected virtual void SendPropertyChanged(String propertyName)
        {
            if ((this.PropertyChanged != null))
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }

    /// <summary>
    /// A snapshot of the number of users per device platform.
    /// </summary>
    [global::System.Data.Linq.Mapping.TableAttribute(Name="dbo.UserStat")]
    public class UserStat : INotifyPropertyChanging, INotifyPropertyChanged
    {
        /// <summary>
        /// One instance shared by all UserStat objects; it names no property.
        /// </summary>
        private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(String.Empty);
        
        private int _Id;
        
        private int _WP7;
        
        private int _IPhone;
        
        private int _Ipad;
        
        private int _Android;
        
        private System.DateTime _TimeStamp;
        
        public UserStat()
        {
        }

        /// <summary>
        /// Database-generated like SignInInfo.Id; leave it at 0 on new rows and read it after
        /// SubmitChanges.
        /// </summary>
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Id", AutoSync=AutoSync.OnInsert, DbType="Int NOT NULL IDENTITY", IsPrimaryKey=true, IsDbGenerated=true)]
        public int Id
        {
            get
            {
                return this._Id;
            }
            set
            {
                if ((this._Id != value))
                {
                    this.SendPropertyChanging();
                    this._Id = value;
                    this.SendPropertyChanged("Id");
                }
            }
        }

        /// <summary>
        /// Each platform count is stored exactly as passed; nothing checks the range, so a negative
        /// value is written as is.
        /// </summary>
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_WP7", DbType="Int NOT NULL")]
        public int WP7
        {
            get
            {
                return this._WP7;
            }
            set
            {
                if ((this._WP7 != value))
                {
                    this.SendPropertyChanging();
                    this._WP7 = value;
                    this.SendPropertyChanged("WP7");
                }
            }
        }

        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_IPhone", DbType="Int NOT NULL")]
        public int IPhone
        {
            get
            {
                return this._IPhone;
            }
            set
            {
                if ((this._IPhone != value))
                {
                    this.SendPropertyChanging();
                    this._IPhone = value;
                    this.SendPropertyChanged("IPhone");
                }
            }
        }

        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Ipad", DbType="Int NOT NULL")]
        public int Ipad
        {
            get
            {
                return this._Ipad;
            }
            set
            {
                if ((this._Ipad != value))
                {
                    this.SendPropertyChanging();
                    this._Ipad = value;
                    this.SendPropertyChanged("Ipad");
                }
            }
        }

        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Android", DbType="Int NOT NULL")]
        public int Android
        {
            get
            {
                return this._Android;
            }
            set
            {
                if ((this._Android != value))
                {
                    this.SendPropertyChanging();
                    this._Android = value;
                    this.SendPropertyChanged("Android");
                }
            }
        }

        /// <summary>
        /// An unset TimeStamp stays DateTime.MinValue, which is below the SQL datetime range (it
        /// starts at 1753), so an insert fails unless a value is set. DataAccess sets it to UTC,
        /// but a value read back has no DateTimeKind of Utc.
        /// </summary>
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_TimeStamp", DbType="DateTime NOT NULL")]
        public System.DateTime TimeStamp
        {
            get
            {
                return this._TimeStamp;
            }
            set
            {
                if ((this._TimeStamp != value))
                {
                    this.SendPropertyChanging();
                    this._TimeStamp = value;
                    this.SendPropertyChanged("TimeStamp");
                }
            }
        }

        public event PropertyChangingEventHandler PropertyChanging;
        
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Same notification pattern as in the other entities; the tracker only needs to know that
        /// some column is about to change.
        /// </summary>
        protected virtual void SendPropertyChanging()
        {
            if ((this.PropertyChanging != null))
            {
                this.PropertyChanging(this, emptyChangingEventArgs);
            }
        }
        
        protected virtual void SendPropertyChanged(String propertyName)
        {
            if ((this.PropertyChanged != null))
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }

    /// <summary>
    /// A snapshot of message and call-via-work counts.
    /// </summary>
    [global::System.Data.Linq.Mapping.TableAttribute(Name="dbo.MessageStat")]
    public class MessageStat : INotifyPropertyChanging, INotifyPropertyChanged
    {
        /// <summary>
        /// One instance shared by all MessageStat objects, as in the other entities.
        /// </summary>
        private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(String.Empty);
        
        private int _Id;
        
        private System.DateTime _Timestamp;
        
        private int _MessagesSent;
        
        private int _MessagesReceived;
        
        private int _NumberOfCallViaWork;
        
        public MessageStat()
        {
        }

        /// <summary>
        /// Database-generated identity; AutoSync.OnInsert copies the new value back into Id after
        /// the insert.
        /// </summary>
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Id", AutoSync=AutoSync.OnInsert, DbType="Int NOT NULL IDENTITY", IsPrimaryKey=true, IsDbGenerated=true)]
        public int Id
        {
            get
            {
                return this._Id;
            }
            set
            {
                if ((this._Id != value))
                {
                    this.SendPropertyChanging();
                    this._Id = value;
                    this.SendPropertyChanged("Id");
                }
            }
        }

        /// <summary>
        /// Spelled Timestamp here but TimeStamp in UserStat, and queries and PropertyChanged names
        /// must use each spelling as it stands. The same SQL datetime lower limit applies, so an
        /// unset value makes the insert fail.
        /// </summary>
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_Timestamp", DbType="DateTime NOT NULL")]
        public System.DateTime Timestamp
        {
            get
            {
                return this._Timestamp;
            }
            set
            {
                if ((this._Timestamp != value))
                {
                    this.SendPropertyChanging();
                    this._Timestamp = value;
                    this.SendPropertyChanged("Timestamp");
                }
            }
        }

        /// <summary>
        /// Counts from the caller are stored without a check; each row is an independent snapshot,
        /// not a running total.
        /// </summary>
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_MessagesSent", DbType="Int NOT NULL")]
        public int MessagesSent
        {
            get
            {
                return this._MessagesSent;
            }
            set
            {
                if ((this._MessagesSent != value))
                {
                    this.SendPropertyChanging();
                    this._MessagesSent = value;
                    this.SendPropertyChanged("MessagesSent");
                }
            }
        }

        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_MessagesReceived", DbType="Int NOT NULL")]
        public int MessagesReceived
        {
            get
            {
                return this._MessagesReceived;
            }
            set
            {
                if ((this._MessagesReceived != value))
                {
                    this.SendPropertyChanging();
                    this._MessagesReceived = value;
                    this.SendPropertyChanged("MessagesReceived");
                }
            }
        }

        /// <summary>
        /// Int NOT NULL matches the non-nullable int, so a row with NULL here would fail to load
        /// into this class.
        /// </summary>
        [global::System.Data.Linq.Mapping.ColumnAttribute(Storage="_NumberOfCallViaWork", DbType="Int NOT NULL")]
        public int NumberOfCallViaWork
        {
            get
            {
                return this._NumberOfCallViaWork;
            }
            set
            {
                if ((this._NumberOfCallViaWork != value))
                {
                    this.SendPropertyChanging();
                    this._NumberOfCallViaWork = value;
                    this.SendPropertyChanged("NumberOfCallViaWork");
                }
            }
        }

        public event PropertyChangingEventHandler PropertyChanging;
        
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised before the field is assigned so that the tracker can keep the row's original
        /// values.
        /// </summary>
        protected virtual void SendPropertyChanging()
        {
            if ((this.PropertyChanging != null))
            {
                this.PropertyChanging(this, emptyChangingEventArgs);
            }
        }
        
        /// <summary>
        /// PropertyChanged reports the new value after the field has been assigned.
        /// </summary>
        protected virtual void SendPropertyChanged(String propertyName)
        {
            if ((this.PropertyChanged != null))
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
