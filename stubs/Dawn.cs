// Stand-in for DawnLib's registry keys: a key is a namespace and a name for a registered kind of thing.
namespace Dawn {
    public class DawnEnemyInfo { }

    public class NamespacedKey<T> {
        private NamespacedKey(string @namespace, string key) {
            Namespace = @namespace;
            Key = key;
        }

        public string Namespace { get; }
        public string Key { get; }

        public static NamespacedKey<T> From(string @namespace, string key) => new NamespacedKey<T>(@namespace, key);

        public override string ToString() => $"{Namespace}:{Key}";
    }
}
