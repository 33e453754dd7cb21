// Stand-in for JsonFx.Json, which no package registry here serves: only the members that Valvivex
// calls, handing the work on to Newtonsoft.Json.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Reflection;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using NJ = Newtonsoft.Json;

namespace JsonFx.Json {
  /// <summary>Marked members are neither written nor read.</summary>
  [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Method)]
  public class JsonIgnoreAttribute : Attribute {
  }

  public class JsonWriterSettings {
    public bool PrettyPrint;
    public bool PrettyMergeable;
    public bool SortMembers;
    public bool PrintDefaults = true;
  }

  public class JsonWriter : IDisposable {
    private readonly TextWriter output;
    private readonly JsonWriterSettings settings;

    public JsonWriter(TextWriter output, JsonWriterSettings settings) {
      this.output = output;
      this.settings = settings ?? new JsonWriterSettings();
    }

    public static string Serialize(object value) {
      using (var text = new StringWriter()) {
        new JsonWriter(text, null).Write(value);
        return text.ToString();
      }
    }

    public void Write(object value) {
      var serializer = NJ.JsonSerializer.Create(Converters.Settings(settings.PrintDefaults));
      JToken token = value == null ? JValue.CreateNull() : JToken.FromObject(value, serializer);
      if (settings.SortMembers) {
        token = Sort(token);
      }
      var writer = new NJ.JsonTextWriter(output) { Formatting = settings.PrettyPrint ? NJ.Formatting.Indented : NJ.Formatting.None };
      token.WriteTo(writer);
      writer.Flush();
      if (settings.PrettyMergeable) {
        output.WriteLine();
      }
    }

    private static JToken Sort(JToken token) {
      if (token is JObject obj) {
        return new JObject(obj.Properties().OrderBy(p => p.Name, StringComparer.Ordinal).Select(p => new JProperty(p.Name, Sort(p.Value))));
      }
      if (token is JArray array) {
        return new JArray(array.Select(Sort));
      }
      return token;
    }

    public void Dispose() {
      output.Flush();
    }
  }

  public class JsonReader {
    private readonly string input;

    public JsonReader(string input) {
      this.input = input;
    }

    public static T Deserialize<T>(string value) {
      return new JsonReader(value).Deserialize<T>();
    }

    public static object Deserialize(string value) {
      return new JsonReader(value).Deserialize(typeof(object));
    }

    public T Deserialize<T>() {
      return (T) Deserialize(typeof(T));
    }

    public object Deserialize(Type type) {
      return NJ.JsonConvert.DeserializeObject(input, type, Converters.Settings(true));
    }
  }

  /// <summary>Newtonsoft settings for JsonFx's rules: public fields and get/set properties, enums by name, untyped values as plain .NET values.</summary>
  internal static class Converters {
    private static readonly MemberResolver printing = new MemberResolver(true);
    private static readonly MemberResolver omitting = new MemberResolver(false);

    public static NJ.JsonSerializerSettings Settings(bool printDefaults) {
      return new NJ.JsonSerializerSettings {
        ContractResolver = printDefaults ? printing : omitting,
        Converters = { new StringEnumConverter(), new UntypedConverter() },
        ObjectCreationHandling = NJ.ObjectCreationHandling.Replace,
        DateParseHandling = NJ.DateParseHandling.None
      };
    }

    private class MemberResolver : DefaultContractResolver {
      private readonly bool printDefaults;

      public MemberResolver(bool printDefaults) {
        this.printDefaults = printDefaults;
      }

      protected override JsonProperty CreateProperty(MemberInfo member, NJ.MemberSerialization memberSerialization) {
        JsonProperty property = base.CreateProperty(member, memberSerialization);
        PropertyInfo propertyInfo = member as PropertyInfo;
        if (member.IsDefined(typeof(JsonIgnoreAttribute), true) || (propertyInfo != null && (propertyInfo.GetGetMethod() == null || propertyInfo.GetSetMethod() == null))) {
          property.Ignored = true;
        }
        // Without PrintDefaults only a member that carries [DefaultValue] and equals it is left out.
        property.DefaultValueHandling = !printDefaults && member.IsDefined(typeof(DefaultValueAttribute), true) ? NJ.DefaultValueHandling.Ignore : NJ.DefaultValueHandling.Include;
        return property;
      }
    }

    /// <summary>Reads an untyped value: objects as Dictionary&lt;string, object&gt;, numbers as int, long or double, arrays typed when their items share one type.</summary>
    private class UntypedConverter : NJ.JsonConverter {
      public override bool CanConvert(Type objectType) {
        return objectType == typeof(object);
      }

      public override bool CanWrite {
        get { return false; }
      }

      public override object ReadJson(NJ.JsonReader reader, Type objectType, object existingValue, NJ.JsonSerializer serializer) {
        return Plain(JToken.Load(reader));
      }

      public override void WriteJson(NJ.JsonWriter writer, object value, NJ.JsonSerializer serializer) {
        throw new NotSupportedException();
      }

      private static object Plain(JToken token) {
        switch (token.Type) {
          case JTokenType.Object:
            var dict = new Dictionary<string, object>();
            foreach (var property in (JObject) token) {
              dict[property.Key] = Plain(property.Value);
            }
            return dict;
          case JTokenType.Array:
            object[] items = token.Select(Plain).ToArray();
            Type itemType = items.Length > 0 && items.All(i => i != null && i.GetType() == items[0].GetType()) ? items[0].GetType() : typeof(object);
            Array array = Array.CreateInstance(itemType, items.Length);
            Array.Copy(items, array, items.Length);
            return array;
          case JTokenType.Integer:
            object number = ((JValue) token).Value;
            if (number is BigInteger) {
              return (double) (BigInteger) number;
            }
            long l = Convert.ToInt64(number);
            return l >= int.MinValue && l <= int.MaxValue ? (object) (int) l : l;
          default:
            return ((JValue) token).Value;
        }
      }
    }
  }
}
