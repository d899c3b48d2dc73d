/*
 * Holds the signed-in user's id and roles once RolesLoad has copied them from
 * App.DataService.Roles. HasReady marks a successful load, and Stop clears it.
 */
using ArmCross.Models;
using ReactiveUI;

namespace ArmCross.Services.AccountService
{
    public class AccountService:IService
    {
        public RolesEnum Roles { get; set; }
        public void Stop()
        {
            // Only the ready flag is cleared; UserId and Roles keep their last values.
            HasReady = false;
            
        }

        public int UserId { get; private set; }
        /// <summary>
        /// Looked up in the cache on every read. Before RolesLoad, UserId is 0, so id 0 is still
        /// queried; only a negative id returns null.
        /// </summary>
        public UserModel User => UserId>=0? App.CacheService.CacheController.GetUser((uint)UserId):null;

        public void RolesLoad()
        {
            var roles = App.DataService.Roles;
            // When roles are not available yet, earlier values and HasReady are left untouched, so
            // the load can be retried later.
            if (roles == null) return;
           
            UserId = (int) roles.Id;
            Roles =  roles.Roles;
            HasReady = true;
        }

        public bool HasReady { get; set; } = false;
    }
}
