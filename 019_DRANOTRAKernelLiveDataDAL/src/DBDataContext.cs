using System;
using System.ComponentModel;
using System.Data;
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

            base(ConfigurationManager.ConnectionStrings["LiveDataConnectionString"].ConnectionString, mappingSource)
        {
        }

        public DBDataContext(string connection) :

            base(connection, mappingSource)
        {
        }

        public DBDataContext(IDbConnection connection) :

            base(connection, mappingSource)
        {
        }

        public DBDataContext(string connection, MappingSource mappingSource) :

            base(connection, mappingSource)
        {
        }

        public DBDataContext(IDbConnection connection, MappingSource mappingSource) :

            base(connection, mappingSource)
        {
        }

        public Table<UserPhoto> UserPhotos
        {
            get
            {
                return GetTable<UserPhoto>();
            }
        }

        public Table<SignInInfo> SignInInfos
        {
            get
            {
                return GetTable<SignInInfo>();
            }
        }

        public Table<UserStat> UserStats
        {
            get
            {
                return GetTable<UserStat>();
            }
        }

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

        private string _SipUri;
        
        private global::System.Data.Linq.Binary _Picture;
        
        private global::System.Data.Linq.Binary _LargePicture;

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
                if ((this._LargePicture != value))
                {
                    this.SendPropertyChanging();
                    this._LargePicture = value;
                    this.SendPropertyChanged("LargePicture");
                }
            }
        }

        public event PropertyChangingEventHandler PropertyChanging;
        
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Must be raised before the field changes, so that the change tracker can snapshot the
        /// original values.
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
}
