namespace Velneto.RetailPlatform.RpCommonCode
{
    /// <summary>
    /// Turns objects into byte arrays and back; see Serializer.
    /// </summary>
    public interface ISerializer
    {
        byte[] Serialize(object obj);
        object Deserialize(byte[] bytes);
    }
}
