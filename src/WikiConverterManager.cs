/*
 * Discovers wiki converters and wiki functions by reflection over this class's own assembly and
 * registers them in two sorted maps keyed by name. Every public, non-abstract class with a
 * parameterless constructor that implements either interface is instantiated. Each new converter
 * is offered every known function, and only then are the new objects added to the maps.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace WikiHelpBuilder
{
    public class WikiConverterManager
    {
        public  IDictionary<string, IWikiConverter> WikiConverters
        {
            get;
            private set;
        }

        /// <summary>
        /// Unlike WikiConverters, this has a public setter, so the function map can be replaced
        /// from outside.
        /// </summary>
        public  IDictionary<string, IWikiFunction>  WikiFunctions
        {
            get;
            set;
        }

        public  WikiConverterManager()
        {
            WikiConverters = new SortedDictionary<string, IWikiConverter>();
            WikiFunctions  = new SortedDictionary<string, IWikiFunction>();
            Load(Assembly.GetAssembly(GetType()));
        }

        private void    Load(Assembly assembly)
        {
            List<IWikiConverter> wikiConverters = new List<IWikiConverter>();
            List<IWikiFunction>  wikiFunctions  = new List<IWikiFunction>();

            foreach (Type type in assembly.GetExportedTypes())
            {
                if (type.IsClass && !type.IsAbstract)
                {
                    // GetInterface matches by the interface's simple name. A class implementing
                    // both interfaces is instantiated twice, once as a converter and once as a
                    // function.
                    if (type.GetInterface(typeof(IWikiConverter).Name) != null)
                    {
                        ConstructorInfo constructor = type.GetConstructor(Type.EmptyTypes);
                        if (constructor != null)
                        {
                            wikiConverters.Add((IWikiConverter)constructor.Invoke(null));
                        }
                    }

                    if (type.GetInterface(typeof(IWikiFunction).Name) != null)
                    {
                        ConstructorInfo constructor = type.GetConstructor(Type.EmptyTypes);
                        if (constructor != null)
                        {
                            wikiFunctions.Add((IWikiFunction)constructor.Invoke(null));
                        }
                    }
                }
            }
            
            // Offers the newly found functions to converters already present in the map.
            foreach (IWikiConverter wikiConverter in WikiConverters.Values)
            {
                foreach (IWikiFunction wikiFunction in wikiFunctions)
                {
                    // A converter that rejects a function by throwing simply goes without it; the
                    // error is discarded and loading continues.
                    try
                    {
                        wikiConverter.AddWikiFunction(wikiFunction);
                    }
                    catch
                    {
                        // nop
                    }
                }
            }
            
            // New converters receive the functions already registered, then the newly found ones.
            foreach (IWikiConverter wikiConverter in wikiConverters)
            {
                foreach (IWikiFunction wikiFunction in WikiFunctions.Values)
                {
                    try
                    {
                        wikiConverter.AddWikiFunction(wikiFunction);
                    }
                    catch
                    {
                        // nop
                    }
                }

                foreach (IWikiFunction wikiFunction in wikiFunctions)
                {
                    try
                    {
                        wikiConverter.AddWikiFunction(wikiFunction);
                    }
                    catch
                    {
                        // nop
                    }
                }
            }
            
            // Registration comes last. Add throws if two converters share a Name, two functions
            // share a FunctionName, or a name is already in its map.
            foreach (IWikiConverter wikiConverter in wikiConverters)
            {
                WikiConverters.Add(wikiConverter.Name, wikiConverter);
            }
            foreach (IWikiFunction wikiFunction in wikiFunctions)
            {
                WikiFunctions.Add(wikiFunction.FunctionName, wikiFunction);
            }
        }
    }
}
