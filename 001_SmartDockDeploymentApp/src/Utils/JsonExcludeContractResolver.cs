using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SmartDockDeploymentApp.Utils
{
    public class JsonExcludeContractResolver : DefaultContractResolver
    {
        private readonly Dictionary<Type, HashSet<string>> _excludes;

        public JsonExcludeContractResolver(Dictionary<Type, HashSet<string>>? excludes)
        {
            // 如果為null，就用空字典
            _excludes = excludes ?? [];
        }

        /// <summary>
        /// Matches on the member's declaring type, so an inherited property is excluded only when
        /// it is listed under the base type. Name matching follows the comparer of the supplied
        /// set.
        /// </summary>
        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            JsonProperty property = base.CreateProperty(member, memberSerialization);

            if (_excludes.TryGetValue(member.DeclaringType, out HashSet<string> propToExclude) &&
                propToExclude.Contains(member.Name))
            {
                // The property stays in the contract and is still read during deserialisation;
                // only writing is skipped.
                property.ShouldSerialize = _ => false; // 不序列化
            }

            return property;
        }
    }
}
