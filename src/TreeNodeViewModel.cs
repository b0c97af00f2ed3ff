using System;
using System.Collections.ObjectModel;

namespace FrameTuning
{
    /// <summary>
    /// 游戏扫描状态视图模型
    /// </summary>
    public class GameScannerStatusViewModel
    {
        /// <summary>
        /// 状态图标
        /// </summary>
        public string StatusIcon { get; set; } = "🔄";

        /// <summary>
        /// 状态文本
        /// </summary>
        public string StatusText { get; set; } = "正在初始化...";

        /// <summary>
        /// 游戏数量文本
        /// </summary>
        public string GameCountText { get; set; } = "已扫描: 0 个游戏";

        /// <summary>
        /// 映射数量文本
        /// </summary>
        public string MappingCountText { get; set; } = "映射: 0 个进程";

        /// <summary>
        /// 最近发现的游戏列表
        /// </summary>
        public ObservableCollection<RecentGameInfo> RecentGames { get; set; } = new ObservableCollection<RecentGameInfo>();

        /// <summary>
        /// 游戏树形结构数据
        /// </summary>
        public ObservableCollection<GameTreeNode> GameTree { get; set; } = new ObservableCollection<GameTreeNode>();
    }

    /// <summary>
    /// 最近发现的游戏信息
    /// </summary>
    public class RecentGameInfo
    {
        /// <summary>
        /// Plain auto-properties raise no change notifications, so edits after binding are not
        /// shown; only adding or removing items in RecentGames updates the view.
        /// </summary>
        public string DisplayName { get; set; }
        public string ProfileName { get; set; }
        public DateTime FoundTime { get; set; }
    }

    /// <summary>
    /// 游戏树形节点
    /// </summary>
    public class GameTreeNode
    {
        /// <summary>
        /// 显示名称（仅游戏节点）
        /// </summary>
        public string DisplayName { get; set; }

        /// <summary>
        /// 配置名称（仅游戏节点）
        /// </summary>
        public string ProfileName { get; set; }

        /// <summary>
        /// 节点类型：Game 或 Executable
        /// </summary>
        public string NodeType { get; set; }

        /// <summary>
        /// 进程名（仅可执行文件节点）
        /// </summary>
        public string ExecutableName { get; set; }

        /// <summary>
        /// 完整路径（仅可执行文件节点）
        /// </summary>
        public string ExecutablePath { get; set; }

        /// <summary>
        /// 是否展开
        /// </summary>
        public bool IsExpanded { get; set; }

        /// <summary>
        /// 子节点集合
        /// </summary>
        public ObservableCollection<GameTreeNode> Children { get; set; } = new ObservableCollection<GameTreeNode>();

        /// <summary>
        /// 显示文本（根据类型返回不同内容）
        /// </summary>
        public string DisplayText
        {
            // Any NodeType other than exactly "Game", including null, is treated as an executable
            // node.
            get
            {
                // The comparison is ordinal and case-sensitive, so "game" falls through to the
                // executable branch.
                if (NodeType == "Game")
                    return DisplayName;  // 游戏显示中文名
                else
                    return ExecutableName;  // 可执行文件显示 exe 名
            }
        }

        /// <summary>
        /// 副文本（配置名或路径）
        /// </summary>
        public string SubText
        {
            // Game nodes show ProfileName and all other nodes show ExecutablePath, so whichever
            // field is unset for a node's type yields null here.
            get
            {
                if (NodeType == "Game")
                    return ProfileName;  // 游戏显示配置名
                else
                    return ExecutablePath;  // 可执行文件显示路径
            }
        }

        /// <summary>
        /// 图标
        /// </summary>
        public string Icon
        {
            // Computed from NodeType on each read, so changing NodeType after binding does not
            // refresh the shown icon.
            get
            {
                if (NodeType == "Game")
                    return "🎮";
                else
                    return "⚙️";
            }
        }
    }

}
