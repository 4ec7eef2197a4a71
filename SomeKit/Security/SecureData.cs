/*
 * Holds a value of type T as AES-encrypted XML and returns it decrypted either through Data or
 * through methods that take explicit credentials.
 */
using System.Runtime.Serialization;
using SomeKit.Serialization;

namespace SomeKit.Security
{
    /// <summary>
    /// Only CipherData is a data member, so Password and Salt are not serialized and must be set
    /// again before Data can be read.
    /// </summary>
    [DataContract]
    public class SecureData<T>
    {
        private string _password;
        private string _salt;

        [DataMember]
        public string CipherData { get; set; }

        public string Password
        {
            get { return this._password; }
            set { this._password = value; }
        }

        public string Salt
        {
            get { return this._salt; }
            set { this._salt = value; }
        }

        public T Data
        {
            get { return AES.Decrypt(this.CipherData, this.Password, this.Salt).DeserializeXml<T>(); }
            // Setting Data encrypts immediately with the current Password and Salt, so both must
            // be assigned first.
            set { this.CipherData = AES.Encrypt(value.SerializeXml<T>(), this.Password, this.Salt); }
        }

        public T GetData(string password, string salt)
        {
            return AES.Decrypt(this.CipherData, password, salt).DeserializeXml<T>();
        }

        public void SetData(T data, string password, string salt)
        {
            this.CipherData = AES.Encrypt(data.SerializeXml<T>(), password, salt);
        }
    }
}
