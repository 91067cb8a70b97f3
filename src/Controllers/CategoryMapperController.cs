/*
 * Serves a role-restricted admin page for assigning one category to many pages at once. The GET
 * Mapping action builds a category drop-down and a flattened page tree. For each page, the tree
 * records whether it has a category-list property under the chosen name, whether it already holds
 * the category, and whether all its descendants do. A recursive walk from the root page fills a
 * memo, and the tree items read from it. UpdateContents receives the posted selections, adds or
 * removes the category on each page through versioned saves, and then redirects back to the GET
 * view.
 */
using CategoryMapper.Models;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CategoryMapper.Controllers
{
    /// <summary>
    /// Only these roles can reach any action here. The action-level template on GetDecentents is
    /// appended to this route, so the page ID arrives as an extra path segment after the action
    /// name.
    /// </summary>
    [Authorize(Roles = "CmsAdmin,WebAdmins,Administrators")]
    [Route("[controller]/[action]")]
    public class CategoryMapperController : Controller
    {
        private readonly IContentLoader _contentLoader;
        private readonly IContentRepository _contentRepository;
        private readonly IContentVersionRepository _contentVersionRepository;
        private readonly CategoryRepository _categoryRepository;

        public CategoryMapperController(IContentLoader contentLoader, IContentRepository contentRepository, IContentVersionRepository contentVersionRepository, CategoryRepository categoryRepository)
        {
            _contentLoader = contentLoader;
            _contentRepository = contentRepository;
            _contentVersionRepository = contentVersionRepository;
            _categoryRepository = categoryRepository;
        }

        [HttpGet]
        public IActionResult Mapping(int categoryId = 0, string categoryPropertyName = "")
        {
            CategoryMapperModel viewModel = new CategoryMapperModel();

            IList<Category> categories = _categoryRepository.GetRoot().Categories;
            IEnumerable<CategoryMapperTreeItem> categoryTreeItems = categories.GetCategoryMapperTree<Category>('-');
            // The placeholder with value 0 comes first. It matches the default categoryId, which
            // is stored back into viewModel.Category below.
            viewModel.Categories = new SelectListItem[] { new SelectListItem { Value = "0", Text = "Select Category" } }.Union(categoryTreeItems.Select(ctg => new SelectListItem { Value = ctg.Category.ID.ToString(), Text = ctg.Name }));

            viewModel.Pages = GetCategoryMapperPageTree(categoryId, categoryPropertyName);
            viewModel.Category = categoryId;

            return View(viewModel);
        }

        [HttpPost]
        public IActionResult Mapping(CategoryMapperModel viewModel)
        {
            // Redirecting to the GET action puts the chosen values in the query string, so a
            // browser refresh repeats the GET rather than the post.
            return RedirectToAction("Mapping", new { categoryId = viewModel.Category, categoryPropertyName = viewModel.CategoryPropertyName });
        }

        [HttpPost("{parentContentId}")]
        public JsonResult GetDecentents(int parentContentId)
        {
            // TryGet fails when the ID does not load as a PageData. The JSON then carries success
            // false with an empty string as data.
            if (_contentRepository.TryGet(new ContentReference(parentContentId), out PageData content))
            {
                // Returns descendants at every depth, not only the direct children, flattened into
                // a plain list of IDs.
                List<int> ids = _contentRepository.GetDescendents(content.ContentLink).Select(c => c.ID).ToList();
                return Json(new { data = ids, success = true });
            }

            return Json(new { data = "", success = false });
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult UpdateContents(CategoryMapperModel viewModel)
        {
            // An unknown category ID turns the whole post into a no-op apart from the redirect.
            Category category = _categoryRepository.Get(viewModel.Category);
            if (category != null)
            {
                // Every posted page is visited, so any page posted with IsSelected false has the
                // category removed. Pages that do not load as PageData are skipped.
                foreach (CategoryMapperContentTreeItem model in viewModel.Pages)
                {
                    if (_contentRepository.TryGet(new ContentReference(model.ContentId), out PageData content))
                    {
                        if (model.IsSelected)
                        {
                            AddCategoryToContent(content, category, viewModel.CategoryPropertyName);
                        }
                        else
                        {
                            RemoveCategoryFromContent(content, category, viewModel.CategoryPropertyName);
                        }
                    }
                }
            }

            return RedirectToAction("Mapping", new { categoryId = viewModel.Category, categoryPropertyName = viewModel.CategoryPropertyName });
        }

        private List<CategoryMapperContentTreeItem> GetCategoryMapperPageTree(int categoryId, string categoryPropertyName)
        {
            // Keyed by page ID. Item1 says whether every descendant holds the category and is
            // always false for a leaf. Item2 says whether the page has no children.
            Dictionary<int, Tuple<bool, bool>> memo = new Dictionary<int, Tuple<bool, bool>>();
            // The walk must finish before the tree is mapped below, because the mapping reads its
            // results only from memo.
            GetCategoryMapperChildsSelectionInfo(categoryId, categoryPropertyName, ContentReference.RootPage.ID, memo);

            // Pages with no memo entry are treated as leaves, and their IsAllChildSelected keeps
            // its default.
            return ContentReference.RootPage.GetCategoryMapperTree<PageData>('-').Select(pageTreeItm =>
            {
                PageData page = _contentLoader.Get<PageData>(new ContentReference(pageTreeItm.ContentLink.ID));
                CategoryMapperContentTreeItem model = new CategoryMapperContentTreeItem
                {
                    ContentId = pageTreeItm.ContentLink.ID,
                    Name = pageTreeItm.Name
                };
                // IsCatagorizable is set only when the property holds a CategoryList. Otherwise
                // IsSelected keeps its default.
                if (page[categoryPropertyName] is CategoryList)
                {
                    model.IsCatagorizable = true;
                    CategoryList catrgories = page[categoryPropertyName] as CategoryList;
                    if (catrgories != null)
                    {
                        model.IsSelected = catrgories.Contains(categoryId);
                    }
                    else
                        model.IsSelected = false;
                }
                model.IsLeafNode = true;
                if (memo.TryGetValue(pageTreeItm.ContentLink.ID, out var info))
                {
                    model.IsAllChildSelected = info.Item1;
                    model.IsLeafNode = info.Item2;
                }
                return model;
            }).ToList();
        }

        /// <summary>
        /// Returns true only when this page and every descendant hold the category, recording one
        /// memo entry per page along the way. Example: a parent that holds the category and has two
        /// leaf children that both hold it gets memo (true, false) and returns true. If one child
        /// lacks the category, the parent gets (false, false) and returns false.
        /// </summary>
        private bool GetCategoryMapperChildsSelectionInfo(int categoryId, string categoryPropertyName, int contentId, Dictionary<int, Tuple<bool, bool>> memo)
        {
            if (_contentRepository.TryGet(new ContentReference(contentId), out PageData page))
            {
                var children = _contentRepository.GetChildren<PageData>(page.ContentLink);
                if (!children.Any())
                {
                    // A page with no children is a leaf. Its entry is (false, true), and its
                    // result is just its own selection.
                    memo.Add(contentId, new Tuple<bool, bool>(false, true));

                    if (_contentRepository.TryGet(page.ContentLink, out PageData content))
                    {
                        bool isSelected = false;
                        if (page[categoryPropertyName] is CategoryList)
                        {
                            CategoryList catrgories = page[categoryPropertyName] as CategoryList;
                            if (catrgories != null)
                            {
                                return isSelected = catrgories.Contains(categoryId);
                            }
                            else
                            {
                                return isSelected = false;
                            }
                        }
                        return isSelected;
                    }

                    return false;
                }
                else
                {
                    bool childrenSelection = true;
                    // Each child is recursed into even after an earlier false, so the memo gets an
                    // entry for every descendant.
                    foreach (var child in children)
                    {
                        bool selectionInfo = GetCategoryMapperChildsSelectionInfo(categoryId, categoryPropertyName, child.ContentLink.ID, memo);
                        childrenSelection &= selectionInfo;
                    }

                    // Dictionary.Add throws if the ID is already present, so each page must be
                    // reached only once during the walk.
                    memo.Add(contentId, new Tuple<bool, bool>(childrenSelection, false));

                    if (_contentRepository.TryGet(page.ContentLink, out PageData content))
                    {
                        bool isSelected = false;
                        if (page[categoryPropertyName] is CategoryList)
                        {
                            CategoryList catrgories = page[categoryPropertyName] as CategoryList;
                            if (catrgories != null)
                            {
                                isSelected = catrgories.Contains(categoryId);
                            }
                            else
                            {
                                isSelected = false;
                            }
                        }
                        // A parent counts only if it holds the category itself and all its
                        // descendants do. A page without the property therefore reports false even
                        // when every child is selected.
                        return isSelected && childrenSelection;
                    }

                    return childrenSelection;
                }
            }

            // A page that cannot be loaded as PageData counts as not selected.
            return false;
        }

        private void AddCategoryToContent(PageData content, Category category, string categoryPropertyName)
        {
            // The edit starts from the latest version, not the loaded one, so an unsaved draft's
            // other changes are carried forward. Where that is a newer draft, the loaded version
            // gets the category published first, and the draft is saved after it, unpublished.
            PageData versionContent = content.GetCategoryMapperLatestVersion();
            if (versionContent.ContentLink != content.ContentLink)
            {
                PageData publishedClone = content.CreateWritableClone();
                (publishedClone[categoryPropertyName] as CategoryList).Add(category.ID);
                SaveContent(publishedClone);
            }
            // Loaded content is read-only, so the latest version is cloned before editing.
            // SaveContent then publishes the clone or saves it as a draft, depending on that
            // version's status.
            PageData contentClone = versionContent.CreateWritableClone();
            CategoryList catrgories = contentClone[categoryPropertyName] as CategoryList;
            catrgories.Add(category.ID);
            SaveContent(contentClone);
        }

        private void RemoveCategoryFromContent(PageData content, Category category, string categoryPropertyName)
        {
            PageData versionContent = content.GetCategoryMapperLatestVersion();
            // Unlike the add path, the loaded version is republished without the category only
            // when it actually has the property as a CategoryList.
            if (versionContent.ContentLink != content.ContentLink && content[categoryPropertyName] is CategoryList)
            {
                PageData publishedClone = content.CreateWritableClone();
                (publishedClone[categoryPropertyName] as CategoryList).Remove(category.ID);
                SaveContent(publishedClone);
            }
            PageData contentClone = versionContent.CreateWritableClone();
            CategoryList catrgories = contentClone[categoryPropertyName] as CategoryList;
            // The latest version is saved only if it has the category list, so pages lacking the
            // property are left as they are.
            if (catrgories != null)
            {
                catrgories.Remove(category.ID);
                SaveContent(contentClone);
            }
        }

        private void SaveContent(PageData content)
        {
            try
            {
                // Published and previously published versions are saved straight as published.
                // Passing AccessLevel.NoAccess skips the repository's permission check for the
                // current user on both kinds of save.
                var isPlublished = content.Status == VersionStatus.Published || content.Status == VersionStatus.PreviouslyPublished;
                if (isPlublished)
                {
                    _contentRepository.Save(content, EPiServer.DataAccess.SaveAction.Publish, EPiServer.Security.AccessLevel.NoAccess);
                }
                else
                {
                    // Any other version is saved, unpublished, as a forced new version, which is then
                    // marked as the common draft so editors keep working from it.
                    var contentRef = _contentRepository.Save(content, EPiServer.DataAccess.SaveAction.Save | EPiServer.DataAccess.SaveAction.ForceNewVersion, EPiServer.Security.AccessLevel.NoAccess);
                    _contentVersionRepository.SetCommonDraft(contentRef);
                }
            }
            catch (Exception)
            { throw; }
        }
    }
}
