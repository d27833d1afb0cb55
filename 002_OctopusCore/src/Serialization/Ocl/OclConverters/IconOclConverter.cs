/*
 * Builds Icon objects from OCL blocks by reading their id and color attributes directly, throwing
 * when either is missing.
 */
using System;
using System.Linq;
using Octopus.Core.Model.Icons;
using Octopus.Ocl;
using Octopus.Ocl.Converters;
using Octopus.Ocl.Namers;

namespace Octopus.Core.Serialization.Ocl.OclConverters
{
    public class IconOclConverter : DefaultBlockOclConverter
    {
        static readonly IOclNamer namer = new SnakeCaseOclNamer();

        public override bool CanConvert(Type type)
        {
            return type == typeof(Icon);
        }

        protected override object CreateInstance(Type type, IOclElement oclElement)
        {
            return GetIcon((OclBody)oclElement);
        }

        static Icon GetIcon(OclBody block)
        {
            // Property names are snake-cased to match the attribute names. SingleOrDefault throws
            // if more than one element has the same name, and a value that is not a string counts
            // as missing.
            var idName = namer.FormatName(nameof(Icon.Id));
            var colorName = namer.FormatName(nameof(Icon.Color));
            var id = block.SingleOrDefault(e => e.Name == idName) is OclAttribute idAttribute ? idAttribute.Value as string : null;
            var color = block.SingleOrDefault(e => e.Name == colorName) is OclAttribute colorAttribute ? colorAttribute.Value as string : null;

            if (id == null)
            {
                throw new OclException("The block for an icon must contain an id");
            }

            if (color == null)
            {
                throw new OclException("The block for an icon must contain a color");
            }

            return new Icon(id, color);
        }
    }
}
