/*
 * Walks an object graph by reflection and encrypts or decrypts, in place, each public property
 * that carries EncryptAttribute and holds a non-empty string. Other class-typed properties are
 * recursed into, and the returned child is written back to its parent. Encrypt<T> and Decrypt<T>
 * start the walk from typeof(T). Values pass through StringCipher, and each change is logged by
 * type and property name. Failures other than indexed-property reads are rethrown, wrapped with
 * the property and type names.
 */
using System;
using System.Reflection;
using System.Linq;
using log4net;
using GardaVia.Configuration;

namespace GardaVia
{
    public static class ConfigurationEncrypter
    {
        static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Only properties of actualType, the declared type at each level, are walked, so members
        /// that exist only on a runtime subtype are not visited. A null inObj is returned
        /// unchanged, which also ends the recursion at null children.
        /// </summary>
        public static object EncryptProperties(object inObj, Type actualType)
        {
            if (inObj == null)
            {
                return inObj;
            }

            PropertyInfo[] props = actualType.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.SetProperty);
            foreach (PropertyInfo p in props)
            {
                // Read-only properties are skipped before the attribute check, so marked values
                // and child objects behind a getter-only property stay untouched.
                if (p.CanWrite)
                {
                    // GetValue with no index arguments throws TargetParameterCountException for an
                    // indexed property of class type, such as a list's item indexer. The first
                    // catch swallows it, so such properties are skipped.
                    try
                    {
                        if (p.GetCustomAttributes(typeof(EncryptAttribute), false).Any())
                        {
                            string value = p.GetValue(inObj) as string;
                            if (string.IsNullOrEmpty(value))
                            {
                                continue;
                            }

                            // A value is encrypted only when TryToDecrypt hands it back unchanged.
                            // Any other result is taken to mean it is already encrypted, and the
                            // value is left as it is.
                            if (StringCipher.TryToDecrypt(value).Equals(value))
                            {
                                p.SetValue(inObj, StringCipher.Encrypt(value, true));

                                log.Info("Encrypted configuration value " + actualType.Name + "." + p.Name);
                            }
                        }
                        else if (p.PropertyType.IsClass)
                        {
                            // Any other class-typed property, strings included, is recursed into
                            // with its declared type and written back. A string has no writable
                            // property, so for strings nothing changes.
                            p.SetValue(inObj, EncryptProperties(p.GetValue(inObj), p.PropertyType));
                        }
                    }
                    catch (TargetParameterCountException)
                    {
                    }
                    catch (Exception ex)
                    {
                        string message = "Error handling property encryption of property " + p.Name + " of type " + actualType.Name;
                        // Every recursion level wraps again, so a failure deep in the graph
                        // arrives as a chain of exceptions naming each property and type on the
                        // path.
                        throw new Exception(message, ex);
                    }
                }
            }

            return inObj;
        }

        /// <summary>
        /// Unlike EncryptProperties, CanWrite is checked only for class-typed properties, so a
        /// marked read-only property ends in the general catch and throws.
        /// </summary>
        public static object DecryptProperties(object inObj, Type actualType)
        {
            if (inObj == null)
            {
                return inObj;
            }

            PropertyInfo[] props = actualType.GetProperties(BindingFlags.Instance | BindingFlags.Public);
            foreach (PropertyInfo p in props)
            {
                try
                {
                    if (p.GetCustomAttributes(typeof(EncryptAttribute), false).Any())
                    {
                        string value = p.GetValue(inObj) as string;
                        if (string.IsNullOrEmpty(value))
                        {
                            continue;
                        }
                        value = StringCipher.TryToDecrypt(value);
                        p.SetValue(inObj, value);

                        log.Info("Decrypted configuration value " + actualType.Name + "." + p.Name);
                    }
                    else if (p.PropertyType.IsClass && p.CanWrite)
                    {
                        p.SetValue(inObj, DecryptProperties(p.GetValue(inObj), p.PropertyType));
                    }
                }
                catch (TargetParameterCountException)
                {
                    //Do nothing. Don't log. Indexed properties fall into this catch and filling the log with these is useless.
                }
                catch (Exception ex)
                {
                    string message = "Error handling property decryption of property " + p.Name + " of type " + actualType.Name;
                    throw new Exception(message, ex);
                }
            }
            return inObj;
        }

        /// <summary>
        /// The declared type T, not the runtime type, decides which properties are walked.
        /// </summary>
        public static T Encrypt<T>(T inObj)
        {
            return (T)EncryptProperties(inObj, typeof(T));
        }

        public static T Decrypt<T>(T inObj)
        {
            return (T)DecryptProperties(inObj, typeof(T));
        }
    }
}
