/*
 * Manages notice announcements: administrative create, update, list, status and delete operations
 * on Notice records, publishing a notice to a set of recipients, and per-user read tracking
 * through NoticeUser rows. SetAsync and SyncAsync both route writes through the private
 * AddAsync/UpdateAsync pair, which map the request to a Notice and stamp publisher fields from the
 * current user in InitNoticeInfo. PublishAsync marks a notice published, builds a deduplicated
 * recipient list, replaces the notice's NoticeUser rows and forwards the notice to the online-user
 * client. The admin list queries show non-super-admins only the notices they created, while the
 * received, unread and read operations key on the current user's id.
 */
using Furion;
using Furion.DatabaseAccessor;
using Furion.DynamicApiController;
using Furion.FriendlyException;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using SqlSugar;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Rendanix.DataAccess.SqlSugar;
using Mapster;
using Rendanix.Model;
using Rendanix.Model.Request;
using Rendanix.Notification.DataEntity;
using Rendanix.Notification.Request;
using Rendanix.Notification.Response;
using Rendanix.Service;
using DotNetCore.CAP;

namespace Rendanix.Notification.Service
{
    /// <summary>
    /// 系统通知公告服务类
    /// </summary>
    [DisplayName("系统通知公告服务类")]
    [ApiDescriptionSettings("Notification", Module = "notif", Order = 380)]
    public class NoticeService : INoticeService
    {
        /// <summary>
        /// Resolved through GetService rather than constructor injection, so it can be null when
        /// IUserManager is not registered; the two admin list queries test for null before adding
        /// their creator filter.
        /// </summary>
        private readonly IUserManager _userManager;

        private readonly ISqlSugarRepository<Notice> _repository;
        
        private readonly ISqlSugarRepository<NoticeUser> _noticeUserRepository;

        private readonly IUserClient _userClient;
        
        private readonly IOnlineUserClient _onlineUserClient;
        
        /// <summary>
        /// Kept so SyncAsync can resolve ICapPublisher at call time instead of taking it as a
        /// constructor dependency.
        /// </summary>
        private readonly IServiceProvider _serviceProvider;

        /// <summary>
        /// 构造函数。
        /// </summary>
        public NoticeService(IServiceProvider serviceProvider,
           ISqlSugarRepository<Notice> repository,
            ISqlSugarRepository<NoticeUser> noticeUserRepository,
            IUserClient userClient,
            IOnlineUserClient onlineUserClient
            )
        {
            _serviceProvider = serviceProvider;
            _userManager = serviceProvider.GetService<IUserManager>();
            _repository = repository;
             _noticeUserRepository = noticeUserRepository;
            _userClient = userClient;
            _onlineUserClient = onlineUserClient;
        }
        
        /// <summary>
        /// 获取系统通知公告分页列表
        /// </summary>
        /// <param name="request"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        [DisplayName("获取系统通知公告分页列表")]
        [HttpGet]
        [ApiDescriptionSettings(Name = "page")]
        public virtual async Task<IPagedList<NoticeItemResponse>> PageAsync([FromQuery] PageNoticeRequest request, CancellationToken cancellationToken = default)
        {
            // Each filter applies only when its input is set: the title matches as a substring
            // after trimming, type only when positive, and the creator filter only for a present,
            // non-super-admin user. Sorting goes through OrderBuilder, and ToPagedListAsync pages
            // the results and maps them to NoticeItemResponse.
            return await _repository.AsQueryable()
                .WhereIF(!string.IsNullOrWhiteSpace(request.Title), u => u.Title.Contains(request.Title.Trim()))
                .WhereIF(request.Type > 0, u => u.Type == request.Type)
                .WhereIF(_userManager != null && !_userManager.SuperAdmin, u => u.CreateBy == _userManager.UserId)
                .OrderBuilder(request, "", "Id", true)
                .ToPagedListAsync<Notice, NoticeItemResponse>(request, cancellationToken);
        }

        /// <summary>
        /// 获取系统通知公告列表
        /// </summary>
        /// <param name="request"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        [DisplayName("获取系统通知公告列表")]
        public virtual async Task<IEnumerable<NoticeItemResponse>> GetListAsync([FromQuery] ListNoticeRequest request, CancellationToken cancellationToken = default)
        {
            // Uses the same three filters as PageAsync but returns every match, newest
            // modification first, projected to NoticeItemResponse in the query itself.
            return await _repository.AsQueryable()
                .WhereIF(!string.IsNullOrWhiteSpace(request.Title), u => u.Title.Contains(request.Title.Trim()))
                .WhereIF(request.Type > 0, u => u.Type == request.Type)
                .WhereIF(_userManager != null && !_userManager.SuperAdmin, u => u.CreateBy == _userManager.UserId)
                .OrderByDescending(x => x.ModifyTime)
                .Select<NoticeItemResponse>()
                .ToListAsync(cancellationToken);
        }
        
        /// <summary>
        /// 获取单条系统通知公告对象实例
        /// </summary>
        /// <param name="request"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        [DisplayName("获取单条系统通知公告对象实例")]
        [ApiDescriptionSettings(Name = "Get")]
        [HttpGet]
        public virtual Task<NoticeResponse> GetAsync([FromQuery] KeyNoticeRequest request, CancellationToken cancellationToken = default)
        {
            return _repository.AsQueryable().Where(x => x.Id == request.Id)
                   .Select<NoticeResponse>()
                   .FirstAsync(cancellationToken);
        }
        
        /// <summary>
        /// 设置系统通知公告
        /// </summary>
        /// <param name="request"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        [DisplayName("设置系统通知公告")]
        [ApiDescriptionSettings(Name = "Set")]
        [HttpPost]
        public virtual async Task<bool> SetAsync(SetNoticeRequest request, CancellationToken cancellationToken = default)
        {
            // An Id of 0, or a positive Id with no matching row, falls through to an insert rather
            // than failing.
            if (request.Id > 0 && await _repository.IsAnyAsync(x => x.Id == request.Id, cancellationToken))
            {
                return await UpdateAsync(request, cancellationToken);
            }
            else
            {
                // The generated id from AddAsync is discarded here; callers get only the success
                // flag.
                var (result, _) = await AddAsync(request, cancellationToken);
                return result;
            }
        }
        
        /// <summary>
        /// 发布通知公告
        /// </summary>
        /// <param name="request"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        [DisplayName("发布通知公告")]
        [UnitOfWork]
        public async Task<bool> PublishAsync(Rendanix.Notification.Request.PublishNoticeRequest request, CancellationToken cancellationToken = default)
        {
            //先设置公告发布
            var result = await _repository.UpdateAsync(u => new Notice()
            {
                Status = NoticeStatus.Publish,
                PublicTime = DateTime.Now,
            }, u => u.Id == request.Id,false,cancellationToken);
            // A failed status update stops publishing before any recipient rows change.
            if (!result)
            {
                return false;
            }
            // Reloads the full notice so its fields can be mapped into the online-user request
            // below.
            var notice = await _repository.GetFirstAsync(u => u.Id == request.Id, cancellationToken);
            if (notice == null)
            {
                return false;
            }
            // Explicit recipient ids and every scope's lookup result are added to this list;
            // duplicates are removed later.
            var userIds = new List<long>();
            //指定人员发送
            if (request.Recipients.HasVal())
            {
                userIds.AddRange(request.Recipients);
            }
            //接收人范围
            if (request.RecipientScopes.HasVal())
            {
                foreach (var item in request.RecipientScopes)
                {
                    // Scopes are resolved one at a time, one awaited lookup per scope.
                    var users = await _userClient.GetUserIdsAsync(item, cancellationToken);
                    if (users.HasVal())
                    {
                        userIds.AddRange(users);
                    }
                }
            }

            // The lookup with a null scope runs only when both explicit ids and all scope lookups
            // produced nothing. Example: Recipients [5,7] plus a scope returning [7,9] skips this
            // branch and ends as [5,7,9].
            if (!userIds.HasVal())
            {
                var user = await _userClient.GetUserIdsAsync(null, cancellationToken);
                if (user.HasVal())
                {
                    userIds.AddRange(user);
                }
            }
            // Distinct keeps the first occurrence of each id in order. The old recipient rows are
            // deleted next, and a false result from that delete returns false without inserting
            // new rows.
            userIds = userIds.Distinct().ToList();
            //公告人员先删除
            if (await _noticeUserRepository.DeleteAsync(u => u.NoticeId == notice.Id, cancellationToken))
            {
                // Each row links this notice to one user; read status and read time are not set
                // here.
                var addList = userIds.Select(u => new NoticeUser()
                {
                    NoticeId = notice.Id,
                    UserId = u
                }).ToList();
                //插入新的人员
                if (await _noticeUserRepository.InsertAsync(addList, cancellationToken))
                {
                    // Maps into the Model request type, which differs from this method's parameter
                    // type of the same name, then replaces its Recipients with the final
                    // deduplicated list.
                    var onlineRequest = notice.Adapt<Rendanix.Model.Request.PublishNoticeRequest>();
                    onlineRequest.Recipients = userIds;
                    return await _onlineUserClient.PublishNoticeAsync(onlineRequest, cancellationToken);
                }
            }
            // Reached when either the recipient delete or the insert reports false.
            return false;
        }
        
        /// <summary>
        /// 设置系统通知公告操作状态
        /// </summary>
        /// <param name="request"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        [DisplayName("设置系统通知公告操作状态")]
        [ApiDescriptionSettings(Name = "SetStatus")]
        [HttpPost]
        public virtual async Task<bool> SetStatusAsync(SetStatusNoticeRequest request, CancellationToken cancellationToken = default)
        {
            // Rejects status values that are not named members of NoticeStatus, such as an
            // arbitrary cast integer.
            if (!Enum.IsDefined(typeof(NoticeStatus), request.Status))
            {
                throw Oops.Oh(ErrorCode.D3016);
            }
            bool result = true;
            var item = await _repository.AsQueryable().FirstAsync(x => x.Id == request.Id, cancellationToken);
            // A missing notice leaves result true, so an unknown Id reports success without
            // writing.
            if (item.HasVal())
            {
                // ReSetValue sets Status on the loaded entity. The first IgnoreColumns argument
                // makes SqlSugar skip null-valued columns, and success means at least one affected
                // row.
                result = await _repository.AsUpdateable<Notice>(item).ReSetValue(x => x.Status = request.Status).IgnoreColumns(true, false, false).ExecuteCommandAsync(cancellationToken) > 0;
            }
            return result;
        }
        
        /// <summary>
        /// 同步系统通知公告
        /// </summary>
        /// <param name="request"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        [DisplayName("同步系统通知公告")]
        [NonAction]
        public virtual async Task<bool> SyncAsync(SyncRequest<SetNoticeRequest> request, CancellationToken cancellationToken = default)
        {
            // Starts as a failure, so a request that is neither a valid delete nor carries Data
            // returns false.
            var result = SyncResult.Fail(request.TableName, request.Id, request.BusinessId);
            // The delete path needs both the deleted flag and a positive BusinessId; DeleteAsync
            // throws when the notice does not exist, so that exception propagates.
            if (request.IsDeleted && request.BusinessId > 0)
            {
                result = (await DeleteAsync(new KeyNoticeRequest { Id = request.BusinessId })) ? SyncResult.Success(request.TableName, request.Id, request.BusinessId) : SyncResult.Fail(request.TableName, request.Id, request.BusinessId);
            }
            else if (request.Data.HasVal())
            {
                if (request.BusinessId > 0)
                {
                    // A positive BusinessId overrides the incoming Data.Id, so the local record is
                    // what gets updated.
                    request.Data.Id = request.BusinessId;
                }
                // Uses the same update-or-insert rule as SetAsync.
                if (request.Data.Id > 0 && await _repository.IsAnyAsync(x => x.Id == request.Data.Id, cancellationToken))
                {
                    result = (await UpdateAsync(request.Data, cancellationToken)) ? SyncResult.Success(request.TableName, request.Id, request.BusinessId): SyncResult.Fail(request.TableName, request.Id, request.BusinessId);
                }
                else
                {
                    var (isSucceed, businessId) = await AddAsync(request.Data, cancellationToken);
                    if (isSucceed)
                    {
                        // Writes the new id back into the request so the success result carries it
                        // as the BusinessId.
                        request.BusinessId = businessId;
                    }
                    result = isSucceed ? SyncResult.Success(request.TableName, request.Id, request.BusinessId) : SyncResult.Fail(request.TableName, request.Id, request.BusinessId);
                }
            }
            // Only successful results with a non-blank ResultEventId are published; every other
            // outcome returns false, including a failed sync.
            if (result != null && result.SyncStatus == SyncStatus.Succeed && !string.IsNullOrWhiteSpace(request.ResultEventId))
            {
                // Publishes the result through CAP under the name in ResultEventId, passing a null
                // callback name.
                await _serviceProvider.GetService<ICapPublisher>()?.PublishAsync(request.ResultEventId, result, (string)null, cancellationToken);
                return true;
            }

            return false;
        }

        /// <summary>
        /// 删除系统通知公告
        /// </summary>
        /// <param name="request"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        [DisplayName("删除系统通知公告")]
        [UnitOfWork]
        [ApiDescriptionSettings(Name = "Delete")]
        [HttpDelete]
        public virtual async Task<bool> DeleteAsync([FromQuery] KeyNoticeRequest request, CancellationToken cancellationToken = default)
        {
            // The notice must exist; otherwise D1002 is thrown.
            var item = await _repository.AsQueryable().FirstAsync(x => x.Id == request.Id, cancellationToken);
            if (!item.HasVal())
            {
                throw Oops.Oh(ErrorCode.D1002);
            }
            // FakeDeleteUserAsync returns an affected-row count, and only a positive count goes on
            // to remove the notice's recipient rows.
            var result = (await _repository.FakeDeleteUserAsync(item, cancellationToken)) > 0;
            if (result)
            {
                // The overall result becomes the result of the recipient delete.
                result = await _noticeUserRepository.DeleteAsync(x => x.NoticeId == request.Id, cancellationToken);
            }
            return result;
        }

        /// <summary>
        /// 获取未读的通知公告
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        [DisplayName("获取未读的通知公告")]
        public async Task<IEnumerable<NoticeItemResponse>> GetUnReadListAsync(CancellationToken cancellationToken = default)
        {
            // Includes eager-loads each row's Notice so the rows can be ordered by the notice's
            // creation time, newest first, for the current user's unread rows.
            var noticeUserList = await _noticeUserRepository.AsQueryable().Includes(u => u.Notice).Where(u => u.UserId == _userManager.UserId && u.ReadStatus == NoticeUserStatus.UnRead).OrderBy(u=>u.Notice.CreateTime,OrderByType.Desc).ToListAsync(cancellationToken);
            // Mapping happens in memory, and a row whose Notice was not loaded yields a null entry
            // in the list.
            return noticeUserList.Select(t => t.Notice?.Adapt<NoticeItemResponse>()).ToList();
        }

        /// <summary>
        /// 获取接收的通知公告
        /// </summary>
        /// <param name="request"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        [DisplayName("获取接收的通知公告")]
        public async Task<IPagedList<NoticeUserItemResponse>> GetPageReceivedAsync([FromQuery] PageNoticeUserRequest request, CancellationToken cancellationToken = default)
        {
            // Returns the current user's rows whatever their read status, filtering and ordering
            // on fields of the joined notice.
            return await _noticeUserRepository.AsQueryable().Includes(u=>u.Notice).Where(u=>u.UserId==_userManager.UserId)
                .WhereIF(!string.IsNullOrWhiteSpace(request.Title), u => u.Notice.Title.Contains(request.Title.Trim()))
                .WhereIF(request.Type > 0, u => u.Notice.Type == request.Type)
                .OrderBy(u => u.Notice.CreateTime, OrderByType.Desc)
                .ToPagedListAsync<NoticeUser, NoticeUserItemResponse>(request, cancellationToken);
        }

        /// <summary>
        /// 设置通知公告已读状态
        /// </summary>
        /// <param name="request"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        [DisplayName("设置通知公告已读状态")]
        public Task<bool> SetReadAsync(KeyNoticeUserRequest request, CancellationToken cancellationToken = default)
        {
            // request.Id is the notice id. Only the current user's row for that notice changes,
            // and calling this again refreshes ReadTime.
            return _noticeUserRepository.UpdateAsync(u => new NoticeUser
            {
                ReadStatus = NoticeUserStatus.Read,
                ReadTime = DateTime.Now
            }, u => u.NoticeId == request.Id && u.UserId == _userManager.UserId, false, cancellationToken);
        }

        /// <summary>
        /// 新增记录
        /// </summary>
        /// <param name="request"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        private async Task<(bool IsSucceed, long BusinessId)> AddAsync(SetNoticeRequest request, CancellationToken cancellationToken = default)
        {
            // A null request throws D1400 before any mapping.
            if (request is null)
            {
                throw Oops.Oh(ErrorCode.D1400);
            }
            var entity = request.Adapt<Notice>();
            // Publisher fields from the current user are stamped onto the entity before the
            // insert.
            InitNoticeInfo(entity);
            var result = false;

            //校验是否为空
            if (entity.HasVal())
            {
                //插入记录
                if (await _repository.InsertAsync(entity, cancellationToken))
                {
                    // Success needs both a true insert result and a positive Id on the entity
                    // afterward.
                    result = entity.Id > 0;
                }
            }
            // The returned id is 0 whenever the insert is not considered successful.
            return (result, result ? entity.Id : 0);
        }

        /// <summary>
        /// 更新记录
        /// </summary>
        /// <param name="request"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        private async Task<bool> UpdateAsync(SetNoticeRequest request, CancellationToken cancellationToken = default)
        {
            if (request is null)
            {
                throw Oops.Oh(ErrorCode.D1400);
            }
            var entity = request.Adapt<Notice>();

            var result = false;
            if (entity.HasVal())
            {
                // On update, the publisher fields are overwritten with the current user's values.
                InitNoticeInfo(entity);
                // Null-valued columns are skipped, so fields left null in the request keep their
                // stored values.
                result = await _repository.AsUpdateable<Notice>(entity).IgnoreColumns(true, false, false).ExecuteCommandAsync(cancellationToken) > 0;
            }

            return result;
        }
        
        /// <summary>
        /// 初始化发布信息
        /// </summary>
        /// <param name="notice"></param>
        private void InitNoticeInfo(Notice notice)
        {
            // Does nothing without a user manager. Each field is set only when the current user's
            // value is usable (a positive id, a non-blank name, a positive org); otherwise the
            // value mapped from the request is kept.
            if (notice.HasVal() && _userManager.HasVal())
            {
                //设置发布人ID
                if (_userManager.UserId > 0)
                {
                    notice.PublicUserId = _userManager.UserId;
                }

                //设置发布人名称
                if (!string.IsNullOrWhiteSpace(_userManager.RealName))
                {
                    notice.PublicUserName = _userManager.RealName;
                }

                //设置发布人机构ID
                if (_userManager.OrgId > 0)
                {
                    notice.PublicOrgId = _userManager.OrgId;
                }
            }
        }
    }
}
