using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml;
using Velneto.RetailPlatform.Logging;

namespace Velneto.RetailPlatform.RpCommonCode
{
    /// <summary>
    /// Used to serialize and deserialize objects into byte arrays.
    /// </summary>
    public class Serializer : ISerializer
    {
        #region Members

        /// <summary>
        /// Defines the supported serialization types. This ensures that only known serialization mechanisms are referred to.
        /// </summary>
        public enum SerializationType : int
        {
            /// <summary>
            /// Preferred serialization type. Very space efficient and supports serialization of classes that do not have the
            /// [Serializable] attribute, provided that the type of each property on the class is serializable. For new code, this is
            /// the preferred serialization type to use.
            /// </summary>
            NetDataContract = 0,

            /// <summary>
            /// @deprecated
            /// Requires all classes to be annotated with the [Serializable] attribute. This may make this type undesirable for
            /// particular usages based on BCL class-update concerns. The space efficiency of this serialization mechanism is also 
            /// less attractive than NetDataContractSerializer. This mechanism is supported to allow the Serialize/Deserialize methods to 
            /// decode messages that are serialized with either method.
            /// </summary>
            BinaryFormatter = 1,
        }

        #endregion Members

        #region Properties

        /// <summary>
        /// Used to get/set a pointer to the logging class.
        /// </summary>
        private LoggingHelper Log { get; set; }

        /// <summary>
        /// @deprecated. Using this class to determine the serilaization type is deprecated for new code.
        /// Defines the type of serialization that needs to be invoked of the objects that are passed into this class's public methods.
        /// </summary>
        private SerializationType Type { get; set; }

        #endregion Properties

        #region Constructors

        /// <summary>
        /// Creates a new instance of this class without logging support. This implies that @ref SerializationType.NetDataContract
        /// will be used. One can also use the two-argument constructor that defines a SerializationType parameter if a new instance of this class
        /// needs to be created that supports a serialization format other than @ref SerializationType.NetDataContract.
        /// @deprecated. In general, it is not necessary to use this class to serialize and deserialize objects. This class may be removed in the future.
        /// </summary>
        public Serializer() : this( null, SerializationType.NetDataContract ) { }

        /// <summary>
        /// Creates a new instance of this class with logging support and @ref SerializationType.NetDataContract.
        /// @deprecated. In general, it is not necessary to use this class to serialize and deserialize objects. This class may be removed in the future.
        /// </summary>
        public Serializer( LoggingHelper log ) : this( log, SerializationType.NetDataContract ) { }

        /// <summary>
        /// Creates an instance of this class and configure it with ordered behavior, which means that serialization and deserialization will use the
        /// mechanism specified in type.
        /// @deprecated. In general, it is not necessary to use this class to serialize and deserialize objects. This class may be removed in the future.
        /// </summary>
        public Serializer( SerializationType type ) : this( null, type ) { }

        /// <summary>
        /// Creates an instance of this class and configure it with the specified logging functionality and ordered behavior,
        /// which means that serialization and deserialization will use the mechanism specified in type.
        /// @deprecated. In general, it is not necessary to use this class to serialize and deserialize objects. This class may be removed in the future.
        /// </summary>
        public Serializer( LoggingHelper log, SerializationType type )
        {
            Log = log;
            Type = type;
        }

        #endregion Constructors

        #region Public Methods

        /// <summary>
        /// Serializes and object into a byte array.
        /// </summary>
        public byte[] Serialize( object obj )
        {
            SerializationType dummy = this.Type; // to satisfy C# "ref" param requirements...
            return Serialize( obj, ref dummy );
        }

        /// <summary>
        /// Serializes the specified object into a byte array.
        /// </summary>
        /// <param name="serializationType">On exit, the method that actually succeeded will be assigned to this param.</param>
        /// <returns>Returns the serialized data, or @c null if serialization fails.</returns>
        private byte[] Serialize( object obj, ref SerializationType serializationType )
        {
            byte[] serializedData = null;

            // First try the preferred method...

            if ( serializationType == SerializationType.BinaryFormatter )
            {
                serializedData = SerializeUsingBinaryFormatter( obj, ref serializationType );
            }

            // If that failed, ...

            if ( ( serializedData == null ) || ( serializedData.Length == 0 ) )
            {
                serializedData = SerializeUsingNetDataContractSerializer( obj, ref serializationType );
            }

            if ( serializedData == null || serializedData.Length == 0 )
            {
                if ( serializationType == SerializationType.NetDataContract )
                {
                    serializedData = SerializeUsingBinaryFormatter( obj, ref serializationType );
                }
            }

            if ( Log != null )
            {
                if ( serializedData == null || serializedData.Length == 0 )
                {
                    Log.LogErr( "Failed to serialize object of type {0}", obj.GetType().Name );
                }
            }

            return serializedData;
        }

        /// <summary>
        /// Serializes the specified object into a byte array using NetDataContract serializer.
        /// </summary>
        /// <param name="serializationType">On exit, defines the type of serialization that actually succeeded; 
        /// left unchanged when serialization failed.</param>
        /// <returns>Returns the serialized data, or @c null if serialization failed.</returns>
        private byte[] SerializeUsingNetDataContractSerializer( object obj, ref SerializationType serializationType )
        {
            byte[] serializedData = null;

            // Always try the preferred method first...
            try
            {
                // have to use "using" blocks to prevent memory leaks
                using ( MemoryStream ms = new MemoryStream() )
                {
                    using ( XmlDictionaryWriter writer = XmlDictionaryWriter.CreateBinaryWriter( ms ) )
                    {
                        NetDataContractSerializer ndcs = new NetDataContractSerializer();
                        ndcs.WriteObject( writer, obj );
                    }

                    serializedData = ms.ToArray();
                }

                if ( serializedData != null && serializedData.Length > 0 )
                {
                    serializationType = SerializationType.NetDataContract;
                }
                else
                {
                    if ( Log != null )
                    {
                        Log.LogWarn( "NetDataContractSerializer failed to serialize object of type {0}", obj.GetType().Name );
                    }
                }
            }
            catch ( Exception ex )
            {
                if ( Log != null )
                {
                    Log.LogWarn( "Exception caught when using NetDataContractSerializer to serialize object of type {0}: {1}",
                        obj.GetType().Name, ex.Message );
                }
            }

            return serializedData;
        }

        /// <summary>
        /// Serializes the specified object into a byte array using binary formatter.
        /// </summary>
        /// <param name="serializationType">On exit, defines the type of serialization that actually succeeded; 
        /// left unchanged when serialization failed.</param>
        /// <returns>Returns the serialized data, or @c null if serialization failed.</returns>
        private byte[] SerializeUsingBinaryFormatter( object obj, ref SerializationType serializationType )
        {
            byte[] serializedData = null;

            try
            {
                // have to use "using" blocks to prevent memory leaks
                using ( MemoryStream ms = new MemoryStream() )
                {
                    IFormatter formatter = new BinaryFormatter();
                    formatter.Serialize( ms, obj );

                    serializedData = ms.ToArray();
                }

                if ( serializedData != null && serializedData.Length > 0 )
                {
                    serializationType = SerializationType.BinaryFormatter;
                }
                else
                {
                    if ( Log != null )
                    {
                        Log.LogWarn( "BinaryFormatter failed to serialize object of type {0}", obj.GetType().Name );
                    }
                }
            }
            catch ( Exception ex )
            {
                if ( Log != null )
                {
                    Log.LogWarn( "Exception caught when using BinaryFormatter to serialize object of type {0}: {1}",
                        obj.GetType().Name, ex.Message );
                }
            }

            return serializedData;
        }

        /// <summary>
        /// Deserializes a byte array into an object instance.
        /// </summary>
        /// <param name="bytes">The serialized data to use to create the object instance.</param>
        /// <returns>Returns an object that is an instantiation of the serialized data.</returns>
        public object Deserialize( byte[] bytes )
        {
            return Deserialize( bytes, this.Type );
        }

        /// <summary>
        /// Deserializes a byte array into an object instance.
        /// </summary>
        /// <param name="bytes">The serialized data to use to create the object instance.</param>
        /// <param name="serializationType">The type of serialization that likely generated <paramref name="bytes"/>.</param>
        /// <returns>Returns an object that is an instantiation of the serialized data.</returns>
        private object Deserialize( byte[] bytes, SerializationType serializationType )
        {
            // Always try the preferred method first...

            if ( serializationType == SerializationType.NetDataContract )
            {
                try
                {
                    return DeserializeUsingNetDataContractSerializer( bytes );
                }
                catch ( Exception )
                {
                    // Nope, try the next choice...

                    return DeserializeUsingBinaryFormatter( bytes );
                }
            }
            else if ( serializationType == SerializationType.BinaryFormatter )
            {
                try
                {
                    return DeserializeUsingBinaryFormatter( bytes );
                }
                catch ( Exception )
                {
                    // Nope, assume that the receiver came from an SDK...

                    return DeserializeUsingNetDataContractSerializer( bytes );
                }
            }
            else
            {
                throw new Exception( string.Format( "Unrecognized serialization type \"{0}\"", serializationType ) );
            }
        }

        /// <summary>
        /// Deserializes a byte array into an object instance. This mechanism is very space efficient.
        /// </summary>
        /// <param name="bytes">The serialized data to use to create the object instance.</param>
        /// <returns>Returns an object that is an instantiation of the serialized data.</returns>
        private object DeserializeUsingNetDataContractSerializer( byte[] bytes )
        {
            object deserialized;

            using ( MemoryStream ms = new MemoryStream( bytes ) )
            using ( XmlDictionaryReader reader = XmlDictionaryReader.CreateBinaryReader( bytes, XmlDictionaryReaderQuotas.Max ) )
            {
                NetDataContractSerializer ndcs = new NetDataContractSerializer();
                deserialized = ndcs.ReadObject( reader );
            }

            return deserialized;
        }

        /// <summary>
        /// Deserializes a byte array into an object instance.
        /// @deprecated. Serialization via this method is not preferred because deserializing classes that are serialized this way requires
        /// field names within the classes to remain unchanged. As such, changing the classes is considered dangerous and is discouraged.
        /// </summary>
        /// <param name="bytes">The serialized data to use to create the object instance.</param>
        /// <returns>Returns an object that is an instantiation of the serialized data.</returns>
        private object DeserializeUsingBinaryFormatter( byte[] bytes )
        {
            object deserialized;

            using ( MemoryStream ms = new MemoryStream( bytes ) )
            {
                IFormatter formatter = new BinaryFormatter();
                deserialized = formatter.Deserialize( ms );
            }

            return deserialized;
        }
        #endregion Public Methods
    }
}
