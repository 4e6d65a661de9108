/*
 * Holds the main view model's menu and help state, the sidebar and material-library layout,
 * material filtering and selection, and the bound collections and their drag reordering. Most
 * setters go through SetProperty and act only when the stored value really changes. They then
 * raise change notices for the derived properties that depend on them, or persist through
 * SaveSettingsSilently or SaveSidebarCategoryOrder. Panel heights are clamped to fixed ranges
 * before they are stored, so a value outside the range is never saved. The reorder methods check
 * their arguments, move one item inside a collection, persist the new order and write a log line.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using evvoVel.Core;
using evvoVel.Models;
using evvoVel.Services;
using RelayCommand = evvoVel.Core.RelayCommand;

namespace evvoVel.ViewModels;

public partial class MainViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Writes both choices into _settings before raising notices, so bindings that re-read
    /// SkipCloseConfirmation and AskBeforeClosing see the new values. The settings are persisted
    /// last.
    /// </summary>
    public void SaveClosePreference(bool skipConfirmation, CloseSoftwareAction preferredAction)
    {
        _settings.SkipCloseConfirmation = skipConfirmation;
        _settings.PreferredCloseAction = preferredAction;
        OnPropertyChanged(nameof(SkipCloseConfirmation));
        OnPropertyChanged(nameof(AskBeforeClosing));
        SaveSettingsSilently();
    }

    /// <summary>
    /// These menu and dialog flags only store the value and notify. No setter in this group closes
    /// another menu when one opens.
    /// </summary>
    public bool IsSettingsMenuOpen
    {
        get => _isSettingsMenuOpen;
        set => SetProperty(ref _isSettingsMenuOpen, value);
    }

    public bool IsSettingsQuickMenuOpen
    {
        get => _isSettingsQuickMenuOpen;
        set => SetProperty(ref _isSettingsQuickMenuOpen, value);
    }

    public bool IsUserMenuOpen
    {
        get => _isUserMenuOpen;
        set => SetProperty(ref _isUserMenuOpen, value);
    }

    public bool IsAccountMenuOpen
    {
        get => _isAccountMenuOpen;
        set => SetProperty(ref _isAccountMenuOpen, value);
    }

    public bool IsHelpMenuOpen
    {
        get => _isHelpMenuOpen;
        set => SetProperty(ref _isHelpMenuOpen, value);
    }

    public bool IsHelpCenterOpen
    {
        get => _isHelpCenterOpen;
        set => SetProperty(ref _isHelpCenterOpen, value);
    }

    public bool IsUserManualDialogOpen
    {
        get => _isUserManualDialogOpen;
        set => SetProperty(ref _isUserManualDialogOpen, value);
    }

    public bool IsPrivacyPolicyDialogOpen
    {
        get => _isPrivacyPolicyDialogOpen;
        set => SetProperty(ref _isPrivacyPolicyDialogOpen, value);
    }

    /// <summary>
    /// The private setter means only this class can change the title. Bindings still get change
    /// notices through SetProperty.
    /// </summary>
    public string UserManualDialogTitle
    {
        get => _userManualDialogTitle;
        private set => SetProperty(ref _userManualDialogTitle, value);
    }

    private string LegacyCorruptedUserManualText => """
欢迎使用 calneRel Virtual Set Manager（以下简称?本?”）??件由蓝桥创意工作室??发并提供。?您在安?、?制???使用?件前仔细阅????您下载、安装或使用?件，即表示您已阅读?理解并同意接受??部条款的约束?
?、软件??在遵守本协?的前提下，我?予用户一项非?、不?让?可撤销的软件使用????用户?授权范围内使用本?进?虚拟场景管理、?览浏览?资源分类?场??入及相关直播制作工作??件及其所有知识产权?软件代码?界面?计?文档内容?图形标识?品牌名称及相关??归蓝桥创意工作室??有??
二?使用??用户在使用本?过程?遵守国?法律法?及相关?定，不得利用?件从事任何违法活动???授权，用户不得：
更新后的协议将在软件中公布，并自公布之日起生效。
??、破解?反向工程?反编译或反汇编?件；
?删除、修改软件中的版权声明或权利标识??利用?件传?法?有害或侵犯?方权益的内??
三?场?源与版权
?件仅作为虚拟场景资源管理工具，为用户提供资源浏?、分类?理及导入服务?用户通过?件?理??入或使用的虚拟场?源，其知识产权归对应版权方所有??用户应确保其?使用的场??模型?贴图??频?图片?音频等资源已获得合法授权??因用户使用?三方资源产生的版权纠纷?侵权责任或法律风险，由用户??承担?
四?软件更?为了提升产品体验和系统稳定?，我们?不定期发布软件更新?功能优化及安全???用户?主?择?升级?版本?部分新功能可能需要新的授权方式或额?许可?
五?免责声??件按“现状?提供??在法律允许的?大范围内，开发方不?以下情况承担责任??因?备故障?系统异常或?方软件冲突?致的数据丢失??因网络中??病毒攻击或不可抗力造成的软件异常；
?因用户?操作导致的资源损坏或配置丢失??因?三方资源版权??产生的法律责任；
?因软件使用?致的间接损失、利润损失或业务??
??协??如用户违反本协?规定，开发方有权终?其软件使用??并保留追究相关法律责任的权利?协?终?后，用户应立即停?用本??
七?隐私保??件重视用户隐私??除软件?常运行所?的配?件?收藏?录及?缓存数据外，?件不会主动收集用户个人身份信???有关数据收集与?理?则，请参阅?隐私政策???
??协???发方有权根据产品升级、业务调整或法律法?要求对本协?进???更新后的协?将在??布，并自?之日起生效??
九?联系我?如???任何疑问，?通过以下方式联系我们???持邮箱：
support@bluebridge.example
官方网站?www.bluebridge.example

calneRel Virtual Set Manager
Professional Virtual Studio Asset Management Platform for calneRel
© 2026 蓝桥创意工作室
All Rights Reserved.
""";

    private string LegacyCorruptedPrivacyPolicyText => """
?后更新日期：2026??8?欢迎使用 calneRel Virtual Set Manager（以下简称?本?”）?我们重?用户隐?和数?全?本隐?政策旨在说明?件在使用过程??何收集?使用?存储和保护相关信息?
?、信??当前版本的软件不会主动收集用户的??信息，包?不限于：
?姓名
??证号??手机号码
五、第三方服务
?银?账户信息
??信息
?件仅在?常运行过程中读取用户主动导入或?理的虚拟场景资源文件，用于实现场?览??览?分类?理及导入功能?
我们有权根据产品升级和法律法规要求对本隐私政策进行更新。更新后的内容将在软件中公布，并自公布之日起生效。
??配置参数
?场景收藏记录
??近使用???缓存缩略???资源库索?上述数据仅存储于用户?计算机，不会?上传至服务器?
三?资源文件??用户通过?件?理??入或使用的虚拟场?源，其版权归对应资源版权?有?所有???件仅提供资源管理和?入功能，不拥有用户自行?入资源的版权，也不?用户上传、传?使用?方资源所产生的版权问题承担责任??
四?数??我们采取合理的技?施保护软件运行过程中产生的数?防??授权的???修改或删除?用户应自行妥善保管?算机设?及相关数?件??
五??三方服务
当前版本的软件不集成?方广告服务，也不会向?方出??出租或共享用户数据?若未来版?增在线授权?云资源库?账号系统或其他网络服务，本隐?政策将同步更新??
??政策更?我们有权根据产品升级和法律法规?求??私政策进行更新?更新后的内容将在软件中?，并?布之日起生效?
七?联系我?如??私政策有任何疑问，可通过以下方式联系我们???持邮箱：
support@bluebridge.example
版权所有 © 2026 蓝桥创意工作室
All Rights Reserved.
""";

    /// <summary>
    /// The closing delimiter sits at column 0, so no indentation is stripped from the text. Its
    /// line breaks are those of the source file.
    /// </summary>
    public string UserAgreementText => """
欢迎使用 calneRel Virtual Set Manager（以下简称“本软件”）。
本软件由蓝桥创意工作室开发并提供。请您在安装、复制、访问或使用本软件前仔细阅读本协议。您下载、安装或使用本软件，即表示您已阅读、理解并同意接受本协议全部条款的约束。

一、软件许可
在遵守本协议的前提下，我们授予用户一项非独占、不可转让、可撤销的软件使用许可。
用户可在授权范围内使用本软件进行虚拟场景管理、预览浏览、资源分类、场景导入及相关直播制作工作。
本软件及其所有知识产权、软件代码、界面设计、文档内容、图形标识、品牌名称及相关技术均归蓝桥创意工作室所有。

二、使用规范
用户在使用本软件过程中应遵守国家法律法规及相关规定，不得利用本软件从事任何违法活动。
未经授权，用户不得：
• 复制、出售、出租、转授权本软件；
• 修改、破解、反向工程、反编译或反汇编本软件；
• 删除、修改软件中的版权声明或权利标识；
• 利用本软件传播违法、有害或侵犯第三方权益的内容。

三、场景资源与版权
本软件仅作为虚拟场景资源管理工具，为用户提供资源浏览、分类管理及导入服务。
用户通过本软件管理、导入或使用的虚拟场景资源，其知识产权归对应版权方所有。
用户应确保其所使用的场景、模型、贴图、视频、图片、音频等资源已获得合法授权。
因用户使用第三方资源产生的版权纠纷、侵权责任或法律风险，由用户自行承担。

四、软件更新
为了提升产品体验和系统稳定性，我们可能不定期发布软件更新、功能优化及安全修复。
用户可自主选择是否升级软件版本。
部分新功能可能需要新的授权方式或额外许可。

五、免责声明
本软件按“现状”提供。
在法律允许的最大范围内，开发方不对以下情况承担责任：
• 因设备故障、系统异常或第三方软件冲突导致的数据丢失；
• 因网络中断、病毒攻击或不可抗力造成的软件异常；
• 因用户误操作导致的资源损坏或配置丢失；
• 因第三方资源版权问题产生的法律责任；
• 因软件使用导致的间接损失、利润损失或业务中断。

六、协议终止
如用户违反本协议规定，开发方有权终止其软件使用许可，并保留追究相关法律责任的权利。
协议终止后，用户应立即停止使用本软件。

七、安全使用与受保护场景资源
为保护软件、授权服务及受保护虚拟场景资源，用户不得：
• 破解、反编译、反汇编、调试、篡改或绕过软件授权、登录验证、设备绑定、加密场景、虚拟盘、导出防护或安全检测机制；
• 通过 calneRel Export、文件复制工具、压缩工具、脚本、驱动、虚拟机或其他方式，提取、还原、复制或尝试获取受保护场景的原始文件、配置、图片、视频、动画、字体、密钥或其他关联资源；
• 未经授权传播、出售、出租、转授权、公开提供或以其他方式向第三方提供受保护场景及其可恢复内容；
• 伪造或篡改设备信息、授权信息、客户端版本、服务器响应、离线授权凭证或安全审计记录；
• 删除、修改、干扰或规避客户端和服务器生成的安全记录，或使用共享账号、激活码、离线授权文件超出许可范围使用。
系统可能记录账号、设备标识、客户端版本、行为类型、时间、目标目录、操作次数和处置结果等必要安全信息。对疑似破解、异常导出、批量复制、绕过授权或其他高风险行为，开发方可根据风险程度采取提醒、限制功能、暂停授权、撤销设备、冻结账号或终止服务等措施。一般异常行为将先记录并提示；达到系统风险阈值时可自动冻结。对破解、批量提取、公开传播或商业转售等严重行为，开发方有权直接撤销授权并永久停止服务。用户可通过官方客服提交申诉，开发方将在核实相关账号、设备和行为记录后处理。

八、隐私保护
本软件重视用户隐私。
本软件将按照《隐私政策》处理账号注册、授权验证、设备管理、订单支付、云资源访问及软件更新所必需的信息。
有关数据收集与处理规则，请参阅《隐私政策》。

九、协议变更
开发方有权根据产品升级、业务调整或法律法规要求对本协议进行修改。
更新后的协议将在软件中公布，并自公布之日起生效。

十一、联系我们
如对本协议有任何疑问，请通过以下方式联系我们：
技术支持邮箱：
support@bluebridge.example
官方网站：
www.bluebridge.example

calneRel Virtual Set Manager
Professional Virtual Studio Asset Management Platform for calneRel
© 2026 蓝桥创意工作室
All Rights Reserved.
""";

    public string RestoredPrivacyPolicyText => """
最后更新日期：2026年10月10日
欢迎使用 calneRel Virtual Set Manager（以下简称“本软件”）。
我们重视用户隐私和数据安全。本隐私政策说明本软件及相关网站和在线服务如何收集、使用、存储、共享和保护相关信息。

一、信息收集
为向您提供服务，我们可能处理以下信息：
• 注册与登录信息：您提交的用户名、手机号码或电子邮箱，以及经过加密处理的密码信息。我们不保存您的明文密码。
• 账号与授权信息：账号 ID、会员方案、授权状态、试用或会员有效期、设备数量、设备标识、设备绑定与激活记录。
• 订单与支付信息：订单号、购买方案、订单金额、支付状态及支付平台返回的交易结果。银行卡号、支付密码等敏感支付凭证由支付服务商处理，本软件不直接存储。
• 云服务与更新信息：场景 ID、下载或更新请求、软件和场景版本号、请求时间、IP 地址，以及维护服务安全和排查故障所需的日志信息。
• 本地功能信息：本软件会读取您主动管理或导入的虚拟场景文件，并可在本机保存场景路径、收藏记录、最近使用记录、缩略图、资源库索引和软件设置。

二、信息使用目的
上述信息仅用于：
• 完成账号注册、登录和身份验证；
• 同步试用或付费授权、执行设备数量限制及到期降级；
• 处理订单，并在支付成功后开通或更新对应权益；
• 提供云端场景浏览、下载、授权校验和场景更新；
• 提供软件版本检查、更新、安全防护、故障诊断及客户支持；
• 履行适用法律法规要求及保护用户、运营方和第三方的合法权益。

三、信息存储与保留
软件设置、收藏、最近记录、缩略图和本地场景索引等数据通常保存在您的计算机中。
账号、授权、设备绑定、订单状态及在线服务运行所需的必要日志会保存在我们的运营服务器或受托云服务设施中。
我们仅在实现本政策所述目的及满足法律、财务、争议处理和安全要求所需的期限内保留相关信息；超过必要期限后，将依法删除、匿名化或停止处理。

四、信息共享与第三方服务
我们不会出售或出租您的个人信息。
为完成支付、云资源存储与分发、网络通信、安全防护等服务，支付服务商、云服务商或其他受托服务商可能在必要范围内处理相关信息，并受其服务协议和隐私规则约束。
在法律法规、司法机关或行政机关依法要求时，我们可能依法提供必要信息。

五、用户权利
您可以在软件或相关服务支持的范围内查看和修改账号资料、管理或解绑授权设备。
您也可以通过本政策列明的联系方式申请查询、更正或删除相关信息，或咨询账号与授权数据的处理情况。
如相关信息依法需要用于财务记账、交易留存、争议解决或安全审计，我们可能无法立即删除，但会限制其用途并在法定期限届满后处理。

六、数据安全
我们会根据业务风险采取合理的安全措施，包括 HTTPS 加密传输、密码哈希存储、访问权限控制和必要的日志审计，以降低信息被未经授权访问、泄露、修改或丢失的风险。
互联网和软件系统无法保证绝对安全。请妥善保管账号密码、设备及本地数据；如发现账号或授权异常，请及时联系我们。

七、场景资源说明
用户自行管理、导入、上传或使用的虚拟场景及相关模型、贴图、视频、图片和音频，其知识产权归对应权利人所有。
用户应确保对相关资源拥有合法使用权。本软件提供资源管理、授权校验和下载等服务，不因提供技术服务而取得用户资源的版权。

八、政策更新
我们可能根据产品功能、业务模式或法律法规变化更新本隐私政策。重要变更将通过软件、官网或其他适当方式提示；更新后的政策自公布或标明的生效日期起执行。

十、联系我们
如对本隐私政策或个人信息处理有任何疑问、意见或请求，请通过以下方式联系我们：
技术支持邮箱：support@bluebridge.example
官方网站：https://www.bluebridge.example/

support@bluebridge.example
版权所有 © 2026 蓝桥创意工作室
All Rights Reserved.
""".Replace("\n\nsupport@bluebridge.example\n版权所有", "\n\n版权所有", StringComparison.Ordinal);

    /// <summary>
    /// Comparison happens after normalization. A value that normalizes to the current section
    /// raises no notices at all. On a real change, the three section flags are re-notified so
    /// exactly the matching tab updates.
    /// </summary>
    public string SelectedHelpSection
    {
        get => _selectedHelpSection;
        set
        {
            var normalizedValue = NormalizeHelpSection(value);
            if (SetProperty(ref _selectedHelpSection, normalizedValue))
            {
                OnPropertyChanged(nameof(IsHelpVideosSelected));
                OnPropertyChanged(nameof(IsHelpSupportSelected));
                OnPropertyChanged(nameof(IsHelpAboutSelected));
            }
        }
    }

    /// <summary>
    /// These compare case-insensitively against fixed keys. At most one of them is true, and a
    /// section matching none of "videos", "support" or "about" leaves all three false.
    /// </summary>
    public bool IsHelpVideosSelected => string.Equals(SelectedHelpSection, "videos", StringComparison.OrdinalIgnoreCase);
    public bool IsHelpSupportSelected => string.Equals(SelectedHelpSection, "support", StringComparison.OrdinalIgnoreCase);
    public bool IsHelpAboutSelected => string.Equals(SelectedHelpSection, "about", StringComparison.OrdinalIgnoreCase);

    public bool IsNewGlobalTagPopupOpen
    {
        get => _isNewGlobalTagPopupOpen;
        set => SetProperty(ref _isNewGlobalTagPopupOpen, value);
    }

    public bool IsSceneTagPopupOpen
    {
        get => _isSceneTagPopupOpen;
        set => SetProperty(ref _isSceneTagPopupOpen, value);
    }

    /// <summary>
    /// Expanding or collapsing refreshes the header-selected flag and persists the state. Repeated
    /// sets to the same value do neither.
    /// </summary>
    public bool IsSidebarCatalogExpanded
    {
        get => _isSidebarCatalogExpanded;
        set
        {
            if (SetProperty(ref _isSidebarCatalogExpanded, value))
            {
                OnPropertyChanged(nameof(IsSidebarCatalogHeaderSelected));
                SaveSettingsSilently();
            }
        }
    }

    /// <summary>
    /// This is false when no category is selected and false for the "greenscreen" item (any
    /// casing). Every other selected category counts as a catalog selection.
    /// </summary>
    public bool IsSidebarCatalogHeaderSelected =>
        SelectedSidebarCategory is not null &&
        !string.Equals(SelectedSidebarCategory.Id, "greenscreen", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A null or blank value falls back to the default Chinese title; otherwise the value is
    /// trimmed. For example, "  Studio A " is stored as "Studio A". The title is persisted through
    /// SaveSidebarCategoryOrder rather than SaveSettingsSilently.
    /// </summary>
    public string SidebarCatalogTitle
    {
        get => _sidebarCatalogTitle;
        set
        {
            if (SetProperty(ref _sidebarCatalogTitle, string.IsNullOrWhiteSpace(value) ? "3D场景库" : value.Trim()))
            {
                OnPropertyChanged(nameof(SidebarCatalogDisplayTitle));
                SaveSidebarCategoryOrder();
            }
        }
    }

    /// <summary>
    /// In English mode, either default title (Chinese or English, any casing) shows as "Scene
    /// library". In Chinese mode, only "3D Scene Library" is mapped back to the Chinese default.
    /// Custom titles such as "Studio A" pass through unchanged in both modes.
    /// </summary>
    public string SidebarCatalogDisplayTitle =>
        IsEnglish
            ? string.Equals(SidebarCatalogTitle, "3D场景库", StringComparison.OrdinalIgnoreCase) ||
              string.Equals(SidebarCatalogTitle, "3D Scene Library", StringComparison.OrdinalIgnoreCase)
                ? "Scene library"
                : SidebarCatalogTitle
            : string.Equals(SidebarCatalogTitle, "3D Scene Library", StringComparison.OrdinalIgnoreCase)
                ? "3D场景库"
                : SidebarCatalogTitle;

    /// <summary>
    /// Persists only on an actual change, like the other layout setters here.
    /// </summary>
    public bool IsMaterialLibraryExpanded
    {
        get => _isMaterialLibraryExpanded;
        set
        {
            if (SetProperty(ref _isMaterialLibraryExpanded, value))
            {
                SaveSettingsSilently();
            }
        }
    }

    /// <summary>
    /// The value is clamped to 240–900 before SetProperty compares it. Setting 1000 stores 900, and
    /// setting 1000 again clamps to the same 900, so nothing is notified or saved. On a change,
    /// ActiveSidebarPanelHeight is re-notified as well.
    /// </summary>
    public double SceneLibraryPanelHeight
    {
        get => _sceneLibraryPanelHeight;
        private set
        {
            var clamped = Math.Clamp(value, 240, 900);
            if (SetProperty(ref _sceneLibraryPanelHeight, clamped))
            {
                OnPropertyChanged(nameof(ActiveSidebarPanelHeight));
                SaveSettingsSilently();
            }
        }
    }

    /// <summary>
    /// The lower bound is 48 + 24 = 72 and the upper bound is 420. For example, 50 is stored as 72.
    /// </summary>
    public double MaterialLibraryPanelHeight
    {
        get => _materialLibraryPanelHeight;
        private set
        {
            var clamped = Math.Clamp(value, 48 + 24, 420);
            if (SetProperty(ref _materialLibraryPanelHeight, clamped))
            {
                OnPropertyChanged(nameof(ActiveSidebarPanelHeight));
                SaveSettingsSilently();
            }
        }
    }

    /// <summary>
    /// The result is 0 while the catalog is collapsed and the scene-library height otherwise. The
    /// material-library height never feeds into it.
    /// </summary>
    public double ActiveSidebarPanelHeight
    {
        get
        {
            if (!IsSidebarCatalogExpanded)
            {
                return 0;
            }

            return SceneLibraryPanelHeight;
        }
    }

    /// <summary>
    /// Deltas under 0.1 in magnitude are dropped so tiny drag jitter does not trigger a save. Other
    /// deltas go through the clamping setter. For example, 880 + 50 = 930 is stored as 900. The
    /// scene panel is resized even while the catalog is collapsed.
    /// </summary>
    public void ResizeActiveSidebarPanel(double delta)
    {
        if (Math.Abs(delta) < 0.1)
        {
            return;
        }

        SceneLibraryPanelHeight += delta;
    }

    public bool IsSidebarCatalogEditing
    {
        get => _isSidebarCatalogEditing;
        set => SetProperty(ref _isSidebarCatalogEditing, value);
    }

    public string SidebarCatalogEditingTitle
    {
        get => _sidebarCatalogEditingTitle;
        set => SetProperty(ref _sidebarCatalogEditingTitle, value);
    }

    /// <summary>
    /// The height is clamped to 120–360, so 400 is stored as 360 and 100 as 120.
    /// </summary>
    public double SidebarTagsListHeight
    {
        get => _sidebarTagsListHeight;
        set
        {
            var clamped = Math.Clamp(value, 120, 360);
            if (SetProperty(ref _sidebarTagsListHeight, clamped))
            {
                SaveSettingsSilently();
            }
        }
    }


    /// <summary>
    /// These are get-only auto-properties, so they can only be assigned during construction. After
    /// that their contents change but the instances stay the same.
    /// </summary>
    public ObservableCollection<NavigationItem> NavigationItems { get; }
    public ObservableCollection<SidebarListItem> SidebarCategories { get; }
    public ObservableCollection<SidebarListItem> MaterialCategories { get; }
    public ObservableCollection<SidebarListItem> MaterialToolbarCategories => _materialToolbarCategories;
    /// <summary>
    /// The null-forgiving operator only silences the compiler. If no "all-materials" item exists,
    /// this still returns null at runtime. AllSidebarCategory below works the same way with "all".
    /// </summary>
    public SidebarListItem AllMaterialCategory => MaterialCategories.FirstOrDefault(item => string.Equals(item.Id, "all-materials", StringComparison.OrdinalIgnoreCase))!;
    /// <summary>
    /// This returns the very same collection instance as SidebarCategories, without filtering.
    /// </summary>
    public ObservableCollection<SidebarListItem> VisibleSidebarCategories => SidebarCategories;
    public ObservableCollection<CategoryItem> CategoryItems { get; }
    public ObservableCollection<SidebarListItem> SidebarQuickTags { get; }
    public SidebarListItem AllSidebarCategory => SidebarCategories.FirstOrDefault(item => string.Equals(item.Id, "all", StringComparison.OrdinalIgnoreCase))!;
    public SidebarListItem? GreenScreenSidebarCategory => SidebarCategories.FirstOrDefault(item => string.Equals(item.Id, "greenscreen", StringComparison.OrdinalIgnoreCase));
    public ObservableCollection<PricingPlan> PricingPlans { get; }
    public RangeObservableCollection<VirtualSet> VirtualSets { get; }
    public RangeObservableCollection<MaterialAsset> MaterialAssets { get; }
    public ObservableCollection<string> MaterialTypeFilters { get; }

    /// <summary>
    /// Null is stored as an empty string. Each real change re-runs ApplyMaterialFilter at once.
    /// </summary>
    public string MaterialSearchText
    {
        get => _materialSearchText;
        set
        {
            if (SetProperty(ref _materialSearchText, value ?? string.Empty))
            {
                ApplyMaterialFilter();
            }
        }
    }

    /// <summary>
    /// A blank value becomes MaterialTypeAllText; otherwise it is trimmed. While the material
    /// library view is showing, the change goes through ScheduleMaterialFilterRefresh. Elsewhere,
    /// ApplyMaterialFilter runs at once.
    /// </summary>
    public string SelectedMaterialTypeFilter
    {
        get => _selectedMaterialTypeFilter;
        set
        {
            var normalized = string.IsNullOrWhiteSpace(value) ? MaterialTypeAllText : value.Trim();
            if (SetProperty(ref _selectedMaterialTypeFilter, normalized))
            {
                if (IsMaterialLibraryView)
                {
                    ScheduleMaterialFilterRefresh();
                }
                else
                {
                    ApplyMaterialFilter();
                }
            }
        }
    }

    /// <summary>
    /// The reference check returns early, so re-selecting the same asset does not toggle its flag.
    /// The old asset is un-flagged before SetProperty and the new one flagged after it, so at most
    /// one asset shows as selected. InvalidateRequerySuggested makes WPF re-query command
    /// CanExecute, which may depend on the selection.
    /// </summary>
    public MaterialAsset? SelectedMaterial
    {
        get => _selectedMaterial;
        set
        {
            if (ReferenceEquals(_selectedMaterial, value))
            {
                return;
            }

            if (_selectedMaterial is not null)
            {
                _selectedMaterial.IsSelected = false;
            }

            if (SetProperty(ref _selectedMaterial, value))
            {
                if (_selectedMaterial is not null)
                {
                    _selectedMaterial.IsSelected = true;
                }

                OnPropertyChanged(nameof(CanImportSelectedMaterial));
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    /// <summary>
    /// The toolbar selection mirrors the category, except that "all-materials" (any casing) or null
    /// becomes null. For example, choosing "all-materials" clears the toolbar highlight. The
    /// backing field is written directly so only a single notice is raised for it, and only when
    /// the reference differs.
    /// </summary>
    public SidebarListItem? SelectedMaterialCategory
    {
        get => _selectedMaterialCategory;
        set
        {
            if (SetProperty(ref _selectedMaterialCategory, value))
            {
                OnPropertyChanged(nameof(IsMaterialAllSelected));
                var toolbarCategory = value is not null && !string.Equals(value.Id, "all-materials", StringComparison.OrdinalIgnoreCase)
                    ? value
                    : null;
                if (!ReferenceEquals(_selectedMaterialToolbarCategory, toolbarCategory))
                {
                    _selectedMaterialToolbarCategory = toolbarCategory;
                    OnPropertyChanged(nameof(SelectedMaterialToolbarCategory));
                }
            }
        }
    }

    /// <summary>
    /// Setting the toolbar category alone does not update SelectedMaterialCategory.
    /// </summary>
    public SidebarListItem? SelectedMaterialToolbarCategory
    {
        get => _selectedMaterialToolbarCategory;
        set => SetProperty(ref _selectedMaterialToolbarCategory, value);
    }

    /// <summary>
    /// Only the first four library paths are shown, one per line. An empty path list yields an
    /// empty string.
    /// </summary>
    public string MaterialLibraryPathDisplay => string.Join(Environment.NewLine, GetMaterialLibraryPaths().Take(4));

    /// <summary>
    /// File.Exists hits the disk on every read, so the result can change without any property
    /// notice. A missing file, no selection or an import in progress each make this false.
    /// </summary>
    public bool CanImportSelectedMaterial => SelectedMaterial is not null && File.Exists(SelectedMaterial.FilePath) && !IsImporting;

    public ObservableCollection<VirtualSet> HotScenes { get; }
    public ObservableCollection<VirtualSet> RecentScenes { get; }
    public ObservableCollection<HomeTagSummary> HomeTagSummaries { get; }
    public ObservableCollection<LogEntry> LogEntries { get; }
    public ObservableCollection<string> AvailableTags { get; }
    public ObservableCollection<string> SelectedSidebarTags { get; }
    public ObservableCollection<string> TagFilterOptions { get; }
    public ObservableCollection<string> SceneToolbarFilters { get; }
    public ObservableCollection<string> ScenePageSizeOptions { get; }
    public ObservableCollection<ScenePaginationButton> ScenePageButtons { get; }

    /// <summary>
    /// The name check is case-insensitive, but IndexOf uses the string's default ordinal equality.
    /// So a name differing only in casing from the stored entry is ignored. Move removes the source
    /// and inserts it at the target index. For example, [A, B, C, D] with A onto C gives [B, C, A,
    /// D]. Fixed filters can be neither dragged nor used as a drop target.
    /// </summary>
    public void ReorderSceneToolbarFilter(string source, string target)
    {
        if (string.IsNullOrWhiteSpace(source) ||
            string.IsNullOrWhiteSpace(target) ||
            string.Equals(source, target, StringComparison.OrdinalIgnoreCase) ||
            IsFixedSceneToolbarFilter(source) ||
            IsFixedSceneToolbarFilter(target))
        {
            return;
        }

        var sourceIndex = SceneToolbarFilters.IndexOf(source);
        var targetIndex = SceneToolbarFilters.IndexOf(target);
        if (sourceIndex < 0 || targetIndex < 0 || sourceIndex == targetIndex)
        {
            return;
        }

        SceneToolbarFilters.Move(sourceIndex, targetIndex);
        SaveSettingsSilently();
        AppendLog("INFO", "已调整顶部筛选顺序。");
    }

    /// <summary>
    /// Both items must pass IsMovableMaterialToolbarCategory. Their indices are looked up in
    /// MaterialCategories, so the move reorders that collection itself. Items not found in it are
    /// ignored.
    /// </summary>
    public void ReorderMaterialToolbarCategory(SidebarListItem source, SidebarListItem target)
    {
        if (!IsMovableMaterialToolbarCategory(source) || !IsMovableMaterialToolbarCategory(target) || ReferenceEquals(source, target))
        {
            return;
        }

        var sourceIndex = MaterialCategories.IndexOf(source);
        var targetIndex = MaterialCategories.IndexOf(target);
        if (sourceIndex < 0 || targetIndex < 0 || sourceIndex == targetIndex)
        {
            return;
        }

        MaterialCategories.Move(sourceIndex, targetIndex);
        SaveSettingsSilently();
        AppendLog("INFO", "已调整素材库分类顺序。");
    }

    /// <summary>
    /// No item is fixed here, so "all" and "greenscreen" can be moved like any other. The new order
    /// is persisted through SaveSidebarCategoryOrder rather than SaveSettingsSilently.
    /// </summary>
    public void ReorderSidebarCategory(SidebarListItem source, SidebarListItem target)
    {
        if (ReferenceEquals(source, target) || !SidebarCategories.Contains(source) || !SidebarCategories.Contains(target))
        {
            return;
        }

        var sourceIndex = SidebarCategories.IndexOf(source);
        var targetIndex = SidebarCategories.IndexOf(target);
        if (sourceIndex < 0 || targetIndex < 0 || sourceIndex == targetIndex)
        {
            return;
        }

        SidebarCategories.Move(sourceIndex, targetIndex);
        SaveSidebarCategoryOrder();
        AppendLog("INFO", "已调整分类顺序。");
    }
}
