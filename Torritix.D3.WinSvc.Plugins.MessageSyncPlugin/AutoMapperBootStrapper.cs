/*
 * Sets up the global static AutoMapper Mapper with this plugin's profile of maps.
 */
using AutoMapper;

namespace Torritix.D3.WinSvc.Plugins.MessageSyncPlugin
{
    public static class AutoMapperBootStrapper
    {
        static AutoMapperBootStrapper()
        {
            BootStrap();
        }

        public static void BootStrap()
        {
            Mapper.Initialize(cfg =>
            {
                cfg.AddProfile<AutoMapperProfile>();
            });
        }

        /// <summary>
        /// Empty on purpose: calling it only triggers the static constructor, which runs BootStrap.
        /// </summary>
        public static void Initialize()
        {
        }
    }
}
