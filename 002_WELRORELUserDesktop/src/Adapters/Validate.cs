/*
 * Guard methods for user-entered names. Each returns nothing when the input passes and throws
 * ValidationException with a message key when it fails; the name collision checks also pass the
 * old and new names as format data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace WELROREL.User.Desktop.Adapters
{
    public static partial class Validate
    {
        public static void NameNotEmpty(string name, string nameEmptyMessageKey)
        {
            if (String.IsNullOrWhiteSpace(name))
            {
                throw new ValidationException(nameEmptyMessageKey);
            }
        }

        /// <summary>
        /// Throws when any item matches predicate, so an empty collection always passes.
        /// </summary>
        public static void NoneWithName<T>(IEnumerable<T> collection, Func<T, bool> predicate, string oldName, string newName, string messageKey)
        {
            if (collection.Any(predicate))
            {
                throw new ValidationException(messageKey, oldName, newName);
            }
        }

        /// <summary>
        /// A null oldName selects newMessageKey, otherwise renameMessageKey; both receive oldName
        /// and newName as format data.
        /// </summary>
        public static void NoneWithName<T>(IEnumerable<T> collection, Func<T, bool> predicate, string oldName, string newName, string newMessageKey, string renameMessageKey)
        {
            if (collection.Any(predicate))
            {
                if (oldName == null)
                {
                    throw new ValidationException(newMessageKey, oldName, newName);
                }
                else
                {
                    throw new ValidationException(renameMessageKey, oldName, newName);
                }
            }
        }

        /// <summary>
        /// A null name makes Regex.IsMatch throw ArgumentNullException rather than
        /// ValidationException.
        /// </summary>
        public static void NameIsIdentifier(string name, string nameInvalidMessageKey)
        {
            if (!IdentifierRegex().IsMatch(name))
            {
                throw new ValidationException(nameInvalidMessageKey);
            }
        }

        /// <summary>
        /// The first character must be an ASCII letter or underscore, followed by letters, digits
        /// or underscores: "_a1" passes, while "1a" and "" fail.
        /// </summary>
        [GeneratedRegex("^[a-zA-Z_][a-zA-Z_0-9]*$", RegexOptions.Compiled)]
        private static partial Regex IdentifierRegex();
    }
}
