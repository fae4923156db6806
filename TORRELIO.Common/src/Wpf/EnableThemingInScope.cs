using System;
using System.Runtime.InteropServices;

namespace TORRELIO.Common.Wpf
{
    /// <summary>
    /// Activates, for the lifetime of the instance, an activation context that binds the common
    /// controls version 6, so native dialogs shown within the scope (such as task dialogs) get the
    /// visual styles. Where no such context can be made, it does nothing. Dispose on the thread
    /// that created it.
    /// </summary>
    public sealed class EnableThemingInScope : IDisposable
    {
        private const uint ActCtxFlagAssemblyDirectoryValid = 0x004;
        private const uint ActCtxFlagResourceNameValid = 0x008;

        /// <summary>
        /// The resource id of the manifest in shell32.dll that depends on the common controls
        /// version 6.
        /// </summary>
        private const int CommonControlsManifestResourceId = 124;

        private static readonly IntPtr InvalidHandleValue = new IntPtr(-1);

        private IntPtr activationContext = IntPtr.Zero;
        private IntPtr cookie;

        /// <summary>
        /// Activates the context when <paramref name="enable"/> is true.
        /// </summary>
        public EnableThemingInScope(bool enable)
        {
            if (!enable)
                return;

            var actCtx = new ActCtx
            {
                Size = Marshal.SizeOf(typeof(ActCtx)),
                Flags = ActCtxFlagAssemblyDirectoryValid | ActCtxFlagResourceNameValid,
                Source = "shell32.dll",
                AssemblyDirectory = Environment.SystemDirectory,
                ResourceName = new IntPtr(CommonControlsManifestResourceId),
            };

            var context = CreateActCtx(ref actCtx);
            if (context == InvalidHandleValue)
                return;

            if (ActivateActCtx(context, out this.cookie))
                this.activationContext = context;
            else
                ReleaseActCtx(context);
        }

        /// <summary>
        /// Deactivates and releases the context, if one was activated.
        /// </summary>
        public void Dispose()
        {
            if (this.activationContext != IntPtr.Zero)
            {
                DeactivateActCtx(0, this.cookie);
                ReleaseActCtx(this.activationContext);
                this.activationContext = IntPtr.Zero;
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct ActCtx
        {
            public int Size;
            public uint Flags;
            public string Source;
            public ushort ProcessorArchitecture;
            public ushort LangId;
            public string AssemblyDirectory;
            public IntPtr ResourceName;
            public string ApplicationName;
            public IntPtr Module;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "CreateActCtxW", SetLastError = true)]
        private static extern IntPtr CreateActCtx(ref ActCtx actctx);

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool ActivateActCtx(IntPtr hActCtx, out IntPtr lpCookie);

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DeactivateActCtx(uint dwFlags, IntPtr lpCookie);

        [DllImport("kernel32.dll")]
        private static extern void ReleaseActCtx(IntPtr hActCtx);
    }
}
