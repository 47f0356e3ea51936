/*
 * Entity Framework context over SQLite holding read records, tracked sources, pending images and
 * downloaded files. Every construction ensures the schema exists before the sets are used. Pending
 * images carry an extra "User" column that exists only in the model.
 */
using Microsoft.EntityFrameworkCore;
using Twitter.Helper.Models;

namespace Twitter.Helper;

/// <summary>
/// Twitter 的資料庫，第一次使用時建立。
/// </summary>
public class TwitterDbContext : DbContext
{
    /// <summary>
    /// 建立資料庫時的鎖定物件。
    /// </summary>
    private static readonly Lock _createLock = new();

    /// <summary>
    /// 初始化資料庫，不存在時建立。
    /// </summary>
    /// <param name="options">資料庫的選項。</param>
    public TwitterDbContext(DbContextOptions<TwitterDbContext> options) : base(options)
    {
        // The lock is static, so contexts built at the same time on different threads do not try
        // to create the schema concurrently. EnsureCreated does nothing when the database already
        // exists.
        lock (_createLock) Database.EnsureCreated();
    }

    /// <summary>
    /// 讀取的紀錄。
    /// </summary>
    public DbSet<TwitterRecordModel> Records => Set<TwitterRecordModel>();

    /// <summary>
    /// 追蹤的來源。
    /// </summary>
    public DbSet<TwitterUserModel> Users => Set<TwitterUserModel>();

    /// <summary>
    /// 從時間軸讀取但還沒處理的圖片，<c>User</c> 欄位為讀取的使用者或社群。
    /// </summary>
    public DbSet<TwitterPostModel> Pendings => Set<TwitterPostModel>();

    /// <summary>
    /// 已下載的檔案。
    /// </summary>
    public DbSet<TwitterDownloadModel> Downloads => Set<TwitterDownloadModel>();

    /// <inheritdoc/>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<TwitterRecordModel>();
        modelBuilder.Entity<TwitterUserModel>();
        modelBuilder.Entity<TwitterDownloadModel>();
        modelBuilder.Entity<TwitterPostModel>(x =>
        {
            // "User" is a shadow property: it is written through Property("User") and read through
            // EF.Property, not through the class.
            x.Property<string>("User");
            // One post can hold several media, so a pending row is identified by the post id
            // together with its media location.
            x.HasKey(nameof(TwitterPostModel.PostId), nameof(TwitterPostModel.MediaLocation));
        });
    }
}
