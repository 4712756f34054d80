<?xml version="1.0" encoding="utf-8"?>
<!--
  Stand-in for the WinUI XAML compiler (XamlCompiler.exe, a Windows program), used only off Windows
  through XamlStandIn.targets. From one .xaml with x:Class it writes the partial class the real compiler
  would add: the base type of the root element, a field for each x:Name (outside templates),
  InitializeComponent() that loads the page's ms-appx URI, finds each named element and hooks each event
  attribute to its handler. Elements without x:Name are reached by walking the loaded tree
  (XamlStandInTree.cs). Handlers inside templates or keyed resources and x:Bind paths are only checked
  by the C# compiler (a method that is never called), as the real compiler hooks them when a template is
  instantiated. Parameter: path, the .xaml's path in the project (the ms-appx URI).
-->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
    xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml"
    xmlns:p="http://schemas.microsoft.com/winfx/2006/xaml/presentation">
  <xsl:output method="text" encoding="utf-8" />
  <xsl:param name="path" />

  <!-- Creatable types of the default XAML namespace that are not in Microsoft.UI.Xaml.Controls (from Microsoft.WinUI.dll 1.8). -->
  <xsl:variable name="Xaml" select="' AdaptiveTrigger Application BrushTransition ColorPaletteResources DataTemplate DispatcherTimer EventTrigger ResourceDictionary ScalarTransition Setter StateTrigger Style Vector3Transition VisualState VisualStateGroup VisualStateManager VisualTransition Window XamlIsland '" />
  <xsl:variable name="Primitives" select="' CalendarPanel CarouselPanel ColorPickerSlider ColorSpectrum ColumnMajorUniformToLargestGridLayout CommandBarFlyoutCommandBar CornerRadiusFilterConverter CornerRadiusToThicknessConverter GridViewItemPresenter InfoBarPanel JumpListItemBackgroundConverter JumpListItemForegroundConverter ListViewItemPresenter MonochromaticOverlayPresenter NavigationViewItemPresenter PivotHeaderItem PivotHeaderPanel PivotPanel Popup RepeatButton ScrollBar ScrollPresenter SelectorItem TabViewListView Thumb TickBar ToggleButton '" />
  <xsl:variable name="Documents" select="' Bold Glyphs Hyperlink InlineUIContainer Italic LineBreak Paragraph Run Span TextHighlighter Underline '" />
  <xsl:variable name="Shapes" select="' Ellipse Line Path Polygon Polyline Rectangle '" />
  <xsl:variable name="Media" select="' AcrylicBrush ArcSegment BezierSegment BitmapCache CompositeTransform DesktopAcrylicBackdrop EllipseGeometry GeometryGroup GradientStop ImageBrush LineGeometry LineSegment LinearGradientBrush Matrix3DProjection MatrixTransform MicaBackdrop PathFigure PathGeometry PlaneProjection PolyBezierSegment PolyLineSegment PolyQuadraticBezierSegment QuadraticBezierSegment RadialGradientBrush RectangleGeometry RotateTransform ScaleTransform SkewTransform SolidColorBrush ThemeShadow TransformGroup TranslateTransform '" />
  <xsl:variable name="Animation" select="' AddDeleteThemeTransition BackEase BeginStoryboard BounceEase CircleEase ColorAnimation ColorAnimationUsingKeyFrames CommonNavigationTransitionInfo ContentThemeTransition ContinuumNavigationTransitionInfo CubicEase DiscreteColorKeyFrame DiscreteDoubleKeyFrame DiscreteObjectKeyFrame DiscretePointKeyFrame DoubleAnimation DoubleAnimationUsingKeyFrames DragItemThemeAnimation DragOverThemeAnimation DrillInNavigationTransitionInfo DrillInThemeAnimation DrillOutThemeAnimation DropTargetItemThemeAnimation EasingColorKeyFrame EasingDoubleKeyFrame EasingPointKeyFrame EdgeUIThemeTransition ElasticEase EntranceNavigationTransitionInfo EntranceThemeTransition ExponentialEase FadeInThemeAnimation FadeOutThemeAnimation KeySpline LinearColorKeyFrame LinearDoubleKeyFrame LinearPointKeyFrame NavigationThemeTransition ObjectAnimationUsingKeyFrames PaneThemeTransition PointAnimation PointAnimationUsingKeyFrames PointerDownThemeAnimation PointerUpThemeAnimation PopInThemeAnimation PopOutThemeAnimation PopupThemeTransition PowerEase QuadraticEase QuarticEase QuinticEase ReorderThemeTransition RepositionThemeAnimation RepositionThemeTransition SineEase SlideNavigationTransitionInfo SplineColorKeyFrame SplineDoubleKeyFrame SplinePointKeyFrame SplitCloseThemeAnimation SplitOpenThemeAnimation Storyboard SuppressNavigationTransitionInfo SwipeBackThemeAnimation SwipeHintThemeAnimation '" />
  <xsl:variable name="Imaging" select="' BitmapImage RenderTargetBitmap SoftwareBitmapSource SvgImageSource '" />
  <xsl:variable name="Input" select="' InputScope InputScopeName KeyboardAccelerator StandardUICommand XamlUICommand '" />
  <xsl:variable name="Data" select="' Binding CollectionViewSource RelativeSource '" />
  <xsl:variable name="Media3D" select="' CompositeTransform3D PerspectiveTransform3D '" />
  <!-- Every event name declared by Microsoft.UI.Xaml types (none is also a property name there). -->
  <xsl:variable name="events" select="' AccessKeyDisplayDismissed AccessKeyDisplayRequested AccessKeyInvoked ActionButtonClick Activated ActualPlacementChanged ActualThemeChanged AddPages AddScrollVelocityRequested AddTabButtonClick AnchorRequested AnimatedVisualInvalidated ArrangeInvalidated BackRequested BeforeTextChanging BindingFailed BringIntoViewRequested BringingIntoView CalendarViewDayItemChanging CanExecuteChanged CanExecuteRequested CanScrollChanged CandidateWindowBoundsChanged Changed CharacterReceived Checked ChoosingGroupHeaderContainer ChoosingItemContainer CleanUpVirtualizedItemEvent Click CloseButtonClick CloseRequested Closed Closing Collapsed CollectionChanged ColorChanged Completed CompositionScaleChanged Confirmed ContainerContentChanging ContextCanceled ContextMenuOpening ContextRequested CopyingToClipboard CoreProcessFailed CoreWebView2Initialized CurrentChanged CurrentChanging CurrentStateChanged CurrentStateChanging CuttingToClipboard DataContextChanged DateChanged DatePicked DetailLabelRequested DirectManipulationCompleted DirectManipulationStarted DisplayModeChanged DoubleTapped DownloadProgress DragCompleted DragDelta DragEnter DragItemsCompleted DragItemsStarting DragLeave DragOver DragStarted DragStarting Drop DropCompleted DropDownClosed DropDownOpened DynamicOverflowItemsChanging EffectiveViewportChanged ElementClearing ElementIndexChanged ElementPrepared ExecuteRequested Expanding ExtentChanged ExternalTornOutTabsDropped ExternalTornOutTabsDropping FocusDisengaged FocusEngaged GetPreviewPage GettingFocus GotFocus Holding HorizontalSnapPointsChanged ImageFailed ImageOpened Indeterminate Invoked IsCheckedChanged IsDisplayModeEnabledChanged IsEnabledChanged IsScrollingWithMouseChanged IsTextTrimmedChanged ItemClick ItemClicked ItemInvoked ItemsChanged ItemsInfoRequested ItemsPicked ItemsUnlocked KeyDown KeyUp LayoutUpdated LoadCompleted Loaded Loading LosingFocus LostFocus ManipulationCompleted ManipulationDelta ManipulationInertiaStarting ManipulationStarted ManipulationStarting MapElementClick MapServiceErrorOccurred MeasureInvalidated ModeChanged Navigated Navigating NavigationCompleted NavigationFailed NavigationStarting NavigationStopped NoFocusCandidateFound OpenFailed Opened Opening Paginate PanRequested PaneClosed PaneClosing PaneOpened PaneOpening PaneToggleRequested PasswordChanged PasswordChanging Paste PivotItemLoaded PivotItemLoading PivotItemUnloaded PivotItemUnloading PointerCanceled PointerCaptureLost PointerEntered PointerExited PointerMoved PointerPressed PointerReleased PointerWheelChanged PreviewKeyDown PreviewKeyUp PrimaryButtonClick ProcessKeyboardAccelerators PropertyChanged QuerySubmitted RefreshRequested RefreshStateChanged Rendered Rendering ResourceManagerRequested RightTapped Scroll ScrollAnimationStarting ScrollByRequested ScrollCompleted ScrollToRequested Scrolling SecondaryButtonClick SectionHeaderClick SectionsInViewChanged SelectedDateChanged SelectedDatesChanged SelectedIndexChanged SelectedTimeChanged SelectionChanged SelectionChanging SizeChanged StateChanged SuggestionChosen SurfaceContentsLost TabCloseRequested TabDragCompleted TabDragStarting TabDroppedOutside TabItemsChanged TabStripDragOver TabStripDrop TabTearOutRequested TabTearOutWindowRequested TakeFocusRequested Tapped TextChanged TextChanging TextCompositionChanged TextCompositionEnded TextCompositionStarted TextSubmitted ThumbnailRequested Tick TimeChanged TimePicked Toggled TransitionCompleted Unchecked UnhandledException Unloaded ValueChanged VectorChanged VerticalSnapPointsChanged ViewChangeCompleted ViewChangeStarted ViewChanged ViewChanging VisibilityChanged WebMessageReceived XamlResourceReferenceFailed XamlShutdownCompletedOnThread ZoomAnimationStarting ZoomCompleted '" />

  <!-- Elements whose objects exist once the root is loaded (not template content, not keyed resources). -->
  <xsl:variable name="live" select="//*[not(contains(local-name(), '.'))][not(ancestor::p:DataTemplate or ancestor::p:ControlTemplate or ancestor::p:ItemsPanelTemplate)]" />
  <xsl:variable name="named" select="$live[@x:Name]" />
  <xsl:variable name="walked" select="$live[not(@x:Name) and not(ancestor-or-self::*[@x:Key])]" />

  <xsl:template match="/*[@x:Class]" priority="1">
    <xsl:variable name="class"><xsl:call-template name="last"><xsl:with-param name="s" select="@x:Class" /></xsl:call-template></xsl:variable>
    <xsl:variable name="find">
      <xsl:choose>
        <xsl:when test="self::p:Window">((global::Microsoft.UI.Xaml.FrameworkElement)this.Content).FindName</xsl:when>
        <xsl:otherwise>this.FindName</xsl:otherwise>
      </xsl:choose>
    </xsl:variable>
    <xsl:text>// &lt;auto-generated/&gt; by the XAML stand-in (stubs/XamlStandIn, used only off Windows) from </xsl:text><xsl:value-of select="$path" />
    <xsl:text>&#10;#pragma warning disable CS0169, CS0414, CS0649&#10;namespace </xsl:text>
    <xsl:value-of select="substring(@x:Class, 1, string-length(@x:Class) - string-length($class) - 1)" />
    <xsl:text>&#10;{&#10;    partial class </xsl:text><xsl:value-of select="$class" /><xsl:text> : </xsl:text>
    <xsl:apply-templates select="." mode="type" />
    <xsl:text>&#10;    {&#10;</xsl:text>
    <xsl:for-each select="$named">
      <xsl:value-of select="'        '" />
      <xsl:choose>
        <xsl:when test="@x:FieldModifier"><xsl:value-of select="translate(@x:FieldModifier, 'ABCDEFGHIJKLMNOPQRSTUVWXYZ', 'abcdefghijklmnopqrstuvwxyz')" /></xsl:when>
        <xsl:otherwise>private</xsl:otherwise>
      </xsl:choose>
      <xsl:value-of select="' '" /><xsl:apply-templates select="." mode="type" /><xsl:value-of select="concat(' ', @x:Name, ';&#10;')" />
    </xsl:for-each>
    <xsl:text>        private bool _contentLoaded;&#10;&#10;        public void InitializeComponent()&#10;        {&#10;</xsl:text>
    <xsl:text>            if (_contentLoaded)&#10;                return;&#10;            _contentLoaded = true;&#10;</xsl:text>
    <xsl:text>            global::Microsoft.UI.Xaml.Application.LoadComponent(this, new global::System.Uri("ms-appx:///</xsl:text>
    <xsl:value-of select="$path" />
    <xsl:text>"), global::Microsoft.UI.Xaml.Controls.Primitives.ComponentResourceLocation.Application);&#10;</xsl:text>
    <xsl:for-each select="$named">
      <xsl:value-of select="concat('            this.', @x:Name, ' = global::WinRT.CastExtensions.As&lt;')" />
      <xsl:apply-templates select="." mode="type" />
      <xsl:value-of select="concat('&gt;(', $find, '(&quot;', @x:Name, '&quot;));&#10;')" />
    </xsl:for-each>
    <xsl:for-each select="/* | $named | $walked">
      <xsl:variable name="target">
        <xsl:choose>
          <xsl:when test="not(parent::*)">this</xsl:when>
          <xsl:when test="@x:Name"><xsl:value-of select="concat('this.', @x:Name)" /></xsl:when>
          <xsl:otherwise>
            <xsl:text>global::WinRT.CastExtensions.As&lt;</xsl:text><xsl:apply-templates select="." mode="type" />
            <xsl:text>&gt;(</xsl:text><xsl:apply-templates select="." mode="path" /><xsl:text>)</xsl:text>
          </xsl:otherwise>
        </xsl:choose>
      </xsl:variable>
      <xsl:for-each select="@*[namespace-uri() = ''][contains($events, concat(' ', local-name(), ' '))][not(contains(., '{'))]">
        <xsl:value-of select="concat('            ', $target, '.', local-name(), ' += this.', ., ';&#10;')" />
      </xsl:for-each>
    </xsl:for-each>
    <xsl:text>        }&#10;&#10;        // Never called: lets the C# compiler check handlers the stand-in cannot hook and x:Bind paths.&#10;</xsl:text>
    <xsl:text>        private void XamlStandInChecks()&#10;        {&#10;</xsl:text>
    <xsl:for-each select="//*[not(contains(local-name(), '.'))][count(. | $named | $walked) != count($named | $walked)][parent::*]">
      <xsl:variable name="element" select="." />
      <xsl:for-each select="@*[namespace-uri() = ''][contains($events, concat(' ', local-name(), ' '))][not(contains(., '{'))]">
        <xsl:text>            default(</xsl:text><xsl:apply-templates select="$element" mode="type" />
        <xsl:value-of select="concat(').', local-name(), ' += this.', ., ';&#10;')" />
      </xsl:for-each>
    </xsl:for-each>
    <xsl:for-each select="//@*[starts-with(., '{x:Bind ')][not(contains($events, concat(' ', local-name(), ' ')))]">
      <xsl:variable name="bind" select="normalize-space(substring-before(substring-after(., '{x:Bind '), '}'))" />
      <xsl:variable name="first" select="normalize-space(substring-before(concat($bind, ','), ','))" />
      <xsl:variable name="bindPath">
        <xsl:choose>
          <xsl:when test="starts-with($first, 'Path=')"><xsl:value-of select="normalize-space(substring-after($first, 'Path='))" /></xsl:when>
          <xsl:otherwise><xsl:value-of select="$first" /></xsl:otherwise>
        </xsl:choose>
      </xsl:variable>
      <xsl:variable name="scope" select="ancestor::*[@x:DataType][1]" />
      <xsl:text>            _ = </xsl:text>
      <xsl:choose>
        <xsl:when test="$scope">
          <xsl:text>default(</xsl:text>
          <xsl:for-each select="$scope">
            <xsl:call-template name="type">
              <xsl:with-param name="ns" select="namespace::*[name() = substring-before(current()/@x:DataType, ':')]" />
              <xsl:with-param name="name">
                <xsl:call-template name="last"><xsl:with-param name="s" select="translate(@x:DataType, ':', '.')" /></xsl:call-template>
              </xsl:with-param>
            </xsl:call-template>
          </xsl:for-each>
          <xsl:text>)</xsl:text>
        </xsl:when>
        <xsl:otherwise>this</xsl:otherwise>
      </xsl:choose>
      <xsl:value-of select="concat('.', $bindPath, ';&#10;')" />
    </xsl:for-each>
    <xsl:text>        }&#10;    }&#10;}&#10;</xsl:text>
  </xsl:template>

  <!-- No x:Class: nothing to generate. -->
  <xsl:template match="/*" />

  <!-- The C# type of an element: its XAML namespace and name. -->
  <xsl:template match="*" mode="type">
    <xsl:call-template name="type">
      <xsl:with-param name="ns" select="namespace-uri()" />
      <xsl:with-param name="name" select="local-name()" />
    </xsl:call-template>
  </xsl:template>

  <xsl:template name="type">
    <xsl:param name="ns" />
    <xsl:param name="name" />
    <xsl:variable name="n" select="concat(' ', $name, ' ')" />
    <xsl:text>global::</xsl:text>
    <xsl:choose>
      <xsl:when test="$ns = 'http://schemas.microsoft.com/winfx/2006/xaml/presentation'">
        <xsl:text>Microsoft.UI.Xaml</xsl:text>
        <xsl:choose>
          <xsl:when test="contains($Xaml, $n)" />
          <xsl:when test="contains($Primitives, $n)">.Controls.Primitives</xsl:when>
          <xsl:when test="contains($Documents, $n)">.Documents</xsl:when>
          <xsl:when test="contains($Shapes, $n)">.Shapes</xsl:when>
          <xsl:when test="contains($Media, $n)">.Media</xsl:when>
          <xsl:when test="contains($Animation, $n)">.Media.Animation</xsl:when>
          <xsl:when test="contains($Imaging, $n)">.Media.Imaging</xsl:when>
          <xsl:when test="contains($Input, $n)">.Input</xsl:when>
          <xsl:when test="contains($Data, $n)">.Data</xsl:when>
          <xsl:when test="contains($Media3D, $n)">.Media.Media3D</xsl:when>
          <xsl:otherwise>.Controls</xsl:otherwise>
        </xsl:choose>
      </xsl:when>
      <xsl:when test="starts-with($ns, 'using:')"><xsl:value-of select="substring-after($ns, 'using:')" /></xsl:when>
      <xsl:when test="$ns = 'http://schemas.microsoft.com/winfx/2006/xaml'">System</xsl:when>
      <xsl:otherwise>XamlStandIn_unknown_xmlns</xsl:otherwise>
    </xsl:choose>
    <xsl:value-of select="concat('.', $name)" />
  </xsl:template>

  <!-- How an unnamed element is reached from the root once loaded (see XamlStandInTree.cs). -->
  <xsl:template match="*" mode="path">
    <xsl:variable name="index" select="count(preceding-sibling::*[not(contains(local-name(), '.'))])" />
    <xsl:choose>
      <xsl:when test="not(parent::*)">this</xsl:when>
      <xsl:when test="contains(local-name(..), '.')">
        <xsl:text>global::XamlStandIn.Tree.Item(global::WinRT.CastExtensions.As&lt;</xsl:text>
        <xsl:for-each select="..">
          <xsl:call-template name="type">
            <xsl:with-param name="ns" select="namespace-uri()" />
            <xsl:with-param name="name" select="substring-before(local-name(), '.')" />
          </xsl:call-template>
        </xsl:for-each>
        <xsl:text>&gt;(</xsl:text><xsl:apply-templates select="../.." mode="path" />
        <xsl:value-of select="concat(').', substring-after(local-name(..), '.'), ', ', $index, ')')" />
      </xsl:when>
      <xsl:otherwise>
        <xsl:text>global::XamlStandIn.Tree.Child(</xsl:text><xsl:apply-templates select=".." mode="path" />
        <xsl:value-of select="concat(', ', $index, ')')" />
      </xsl:otherwise>
    </xsl:choose>
  </xsl:template>

  <!-- The part after the last dot. -->
  <xsl:template name="last">
    <xsl:param name="s" />
    <xsl:choose>
      <xsl:when test="contains($s, '.')"><xsl:call-template name="last"><xsl:with-param name="s" select="substring-after($s, '.')" /></xsl:call-template></xsl:when>
      <xsl:otherwise><xsl:value-of select="$s" /></xsl:otherwise>
    </xsl:choose>
  </xsl:template>
</xsl:stylesheet>
