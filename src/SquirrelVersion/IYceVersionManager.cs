/*
 * Lets the caller decide whether the releases an update would apply make it required.
 */
using System.Collections.Generic;
using Squirrel;

namespace DorvaNor.Update.SquirrelVersion
{
    /// <summary>
    /// 見つかった更新を必須とするかどうかは利用側が決める
    /// </summary>
    public interface IYceVersionManager
    {
        bool HasRequireUpdate(IEnumerable<ReleaseEntry> releasesToApply);
    }
}
