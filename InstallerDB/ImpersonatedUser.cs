using System;
using System.Security.Principal;
using System.Security.Permissions;
using System.Security;
using System.Configuration.Install;
using System.Linq;
using System.Windows.Forms;

namespace InstallerDB
{
    #region ImpersonatedUser Class
    public class ImpersonatedUser : IDisposable
    {
        #region Public Variables
        /// <summary>
        /// Static, so every instance impersonates the same account.
        /// </summary>
        public static IntPtr token = IntPtr.Zero;
        public static IntPtr tokenDuplication = IntPtr.Zero;
        #endregion

        #region Private Variables
        private IntPtr _tokenHandle;
        private WindowsImpersonationContext _impersonatedUser;
        #endregion


        /// <summary>
        /// Constructor that start the impersonate mode
        /// </summary>
        public ImpersonatedUser()
        {
            // The handle is shared, not owned, so this class never closes it. tokenDuplication
            // must be set before construction; with IntPtr.Zero, WindowsIdentity throws
            // ArgumentException.
            _tokenHandle = tokenDuplication;
            this.Impersonate();
        }

        /// <summary>
        /// Starts the user impersonate mode
        /// </summary>
        /// <returns>void</returns>      
        [PermissionSetAttribute(SecurityAction.Demand, Name = "FullTrust")]
        private void Impersonate()
        {
            using (WindowsIdentity identidade = new WindowsIdentity(_tokenHandle))
            {
                // Only the calling thread switches to the account, so Undo and Dispose belong on
                // this same thread.
                _impersonatedUser = identidade.Impersonate();
            }
        }
        /// <summary>
        /// Finishes the user impersonate mode
        /// </summary>
        /// <returns>void</returns> 
        public void Undo()
        {
            _impersonatedUser.Undo();
        }

        /// <summary>
        /// Calls the Dispose function automatically
        /// </summary>
        public void Dispose()
        {
            // Dispose of the managed and unmanaged resources
            Dispose(true);

            // Keep the system from calling the destructor for this instance of the object,
            // since the clean-up work for this instance has been completed in the Dispose statement.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool Disposing)
        {
            if (Disposing)
            {
                //Remove the impersonate
                if (_impersonatedUser != null)
                {
                    //Finishes the impersonate mode
                    this.Undo();
                }
                // Clearing the context makes a repeated Dispose skip Undo.
                _impersonatedUser = null;
            }
        }

        /// <summary>
        /// Dispose(false) skips Undo, because the finalizer runs on another thread than the one
        /// that was impersonated.
        /// </summary>
        ~ImpersonatedUser()
        {
            // Dispose of the resources. This is our fallback in the event that the programmer 
            // did not use 'Using' statement.
            // The Dispose function will be responsible for releasing all resources.
            Dispose(false);
        }
    }
    #endregion
}
