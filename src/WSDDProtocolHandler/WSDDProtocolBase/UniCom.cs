using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace RalraVel.Tools
{
  /// <summary>
  /// Struktura pro zabalení a balení objektů pro komunikaci přes protokol HTTP
  /// </summary>
  [Serializable]
  public class UniCom
  {
    /// <summary>
    /// Type name of the payload in Data, recorded by Pack.
    /// </summary>
    public string FullTypeName { get; set; }
    public byte[] Data { get; set; }

    public UniCom()
    {
      FullTypeName = string.Empty;
      Data = new byte[] { };
    }
    public UniCom(string fullTypeName, byte[] data)
    {
      FullTypeName = fullTypeName;
      Data = data;
    }

    /// <summary>
    /// Přeloží byte pole na UniCom instanci.
    /// </summary>
    /// <param name="uniComData">Data.</param>
    /// <returns>Výstupní UniCom instanci.</returns>
    public static UniCom UnPackToUniCom(byte[] uniComData)
    {
      UniCom uniCom = null;
      var bf = new BinaryFormatter();
      bf.Binder = new CurrentAssemblyDeserializationBinder();
      using (var memStr = new MemoryStream(uniComData))
      {
        // "as" yields null when the top object is an allowed type other than UniCom.
        uniCom = bf.Deserialize(memStr) as UniCom;
      }
      return uniCom;
    }

    /// <summary>
    /// Přeloží UniCom na pravý objekt
    /// </summary>
    /// <typeparam name="T">Typ výstupního objektu.</typeparam>
    /// <param name="uniCom">Instance UniCom.</param>
    /// <returns>Data objekt.</returns>
    public static T UnPackToData<T>(UniCom uniCom)
    {
      var bf = new BinaryFormatter();
      bf.Binder = new CurrentAssemblyDeserializationBinder();
      T x;
      using (var memStr = new MemoryStream(uniCom.Data))
      {
        // The cast throws InvalidCastException when the payload is not a T.
        x = (T)bf.Deserialize(memStr);

      }
      return x;
    }

    /// <summary>
    /// Zabalí data do UniCom.
    /// </summary>
    /// <param name="data">Data k zabalení.</param>
    /// <returns>Byte pole k převzetí</returns>
    public static byte[] Pack(object data)
    {
      // data must not be null, because GetType on null throws.
      var type = data.GetType();
      var bf = new BinaryFormatter();
      bf.Binder = new CurrentAssemblyDeserializationBinder();
      byte[] rawData = null;

      using (var memStr = new MemoryStream())
      {
        bf.Serialize(memStr, data);
        rawData = memStr.ToArray();
      }
      // Two layers: the payload is serialized, wrapped with its type name, then the wrapper is
      // serialized again.
      var uniCom = new UniCom(type.FullName, rawData);
      byte[] uniComData = null;

      using (var memStr = new MemoryStream())
      {
        bf.Serialize(memStr, uniCom);
        uniComData = memStr.ToArray();
      }
      return uniComData;
    }

    public sealed class CurrentAssemblyDeserializationBinder : SerializationBinder
    {
      public override Type BindToType(string assemblyName, string typeName)
      {
        // Matches by full name only across all loaded assemblies; assemblyName is ignored and the
        // first match wins.
        var type = AppDomain.CurrentDomain.GetAssemblies()
          .SelectMany(a => a.GetTypes())
           .FirstOrDefault(t => t.FullName == typeName);
        // jen typy zpráv (z tohoto assembly) a Version, jiný typ by mohl při deserializaci spustit cizí kód
        if (type == null || (type.Assembly != typeof(UniCom).Assembly && type != typeof(Version)))
          throw new SerializationException("Nepovolený typ " + typeName + " ve zprávě.");
        return type;
      }
    }
  }


}
