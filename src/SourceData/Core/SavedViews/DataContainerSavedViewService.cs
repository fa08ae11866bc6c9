/*
 * Stores named grid states per user, view type and container, and keeps each user to their own
 * rows: every query starts from Own, which filters by the current identity name. Adds go through
 * the change tracker and SaveChangesAsync. Changes and removals run as single UPDATE and DELETE
 * statements through the same filter, bypassing the change tracker.
 */
using AppFrm.Core.User;
using ElnoVel.SourceData.Data;
using Microsoft.EntityFrameworkCore;

namespace ElnoVel.SourceData.Definition
{
    public enum SavedViewType
    {
        DataContainer = 0,
        Report = 1
    }

    /// <summary>A user's named grid state (JSON) for a view type and container.</summary>
    public class DataContainerSavedView : AddDataContainerSavedViewCommand
    {
        /// <summary>
        /// Id is the key; the rest of the stored row is the add command's fields plus the owner's
        /// name.
        /// </summary>
        public int Id { get; set; }
        public string UserName { get; set; }
    }

    public class AddDataContainerSavedViewCommand
    {
        public SavedViewType ViewType { get; set; }
        public int DataContainerId { get; set; }
        public string Name { get; set; }
        public string State { get; set; }
    }

    public class UpdateDataContainerSavedViewCommand
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string State { get; set; }
    }

    public interface IDataContainerSavedViewService
    {
        Task<List<DataContainerSavedView>> GetViewsAsync(SavedViewType viewType, int dataContainerId);
        Task AddViewAsync(AddDataContainerSavedViewCommand command);
        Task ModifyViewAsync(UpdateDataContainerSavedViewCommand command);
        Task RemoveViewAsync(int id);
    }

    /// <summary>Each user sees, changes and removes only their own views; another user's view id changes nothing.</summary>
    public class DataContainerSavedViewService(SourceDataDbContext db, ICurrentUserProvider currentUserProvider) : IDataContainerSavedViewService
    {
        /// <summary>
        /// Built anew on each access, so each call filters by the identity of the current user at
        /// that moment.
        /// </summary>
        private IQueryable<DataContainerSavedView> Own => db.DataContainerSavedViews.Where(v => v.UserName == currentUserProvider.User.Identity.Name);

        /// <summary>
        /// Read-only and ordered by name; gives an empty list when the user has no views of that
        /// type for that container.
        /// </summary>
        public Task<List<DataContainerSavedView>> GetViewsAsync(SavedViewType viewType, int dataContainerId) =>
            Own.AsNoTracking().Where(v => v.ViewType == viewType && v.DataContainerId == dataContainerId).OrderBy(v => v.Name).ToListAsync();

        public async Task AddViewAsync(AddDataContainerSavedViewCommand command)
        {
            // The owner is always the current user, because the add command has no user field that
            // could set it.
            db.DataContainerSavedViews.Add(new DataContainerSavedView
            {
                UserName = currentUserProvider.User.Identity.Name, ViewType = command.ViewType, DataContainerId = command.DataContainerId,
                Name = command.Name, State = command.State
            });
            await db.SaveChangesAsync();
        }

        /// <summary>
        /// Runs directly in the database, so it needs no SaveChangesAsync and leaves tracked
        /// entities unchanged; an unknown id, or one owned by someone else, updates zero rows.
        /// </summary>
        public Task ModifyViewAsync(UpdateDataContainerSavedViewCommand command) =>
            Own.Where(v => v.Id == command.Id).ExecuteUpdateAsync(s => s.SetProperty(v => v.Name, command.Name).SetProperty(v => v.State, command.State));

        /// <summary>
        /// Like ModifyViewAsync, a single filtered DELETE that removes zero rows when the id is not
        /// the current user's.
        /// </summary>
        public Task RemoveViewAsync(int id) => Own.Where(v => v.Id == id).ExecuteDeleteAsync();
    }
}

namespace ElnoVel.SourceData.Data
{
    using ElnoVel.SourceData.Definition;

    public partial class SourceDataDbContext
    {
        /// <summary>
        /// Exposes the saved views table on the shared partial source-data context.
        /// </summary>
        public DbSet<DataContainerSavedView> DataContainerSavedViews => Set<DataContainerSavedView>();
    }
}
