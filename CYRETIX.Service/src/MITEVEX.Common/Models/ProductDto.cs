using MITEVEX.Common.Enums;
using MITEVEX.Common.Extensions;
using MITEVEX.Common.Utility;
using System.ComponentModel.DataAnnotations;

namespace MITEVEX.Common.Models {

    /// <summary>
    /// Represents an Obsafen product.
    /// </summary>
    /// <seealso cref="ProductFamilyDto"/>
    public class ProductDto : IValidatableObject {

        // DATA MEMBERS
        /// <summary>
        /// Getter and Setter Properties - Unique product ID.
        /// </summary>
        /// <remarks>
        /// Product ID must produce the same value upon multiple invocations and each product operated on across a network of
        /// infrastructure must have a unique ID.
        /// </remarks>
        public int ProductId { get; set; }
        /// <summary>
        /// Getter and Setter Properties - The user-friendly name of the product.
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Getter and Setter Properties - The user-friendly description of the product.
        /// </summary>
        public string Description { get; set; }
        /// <summary>
        /// Getter and Setter Properties - The status of the product.
        /// </summary>
        public ProductStatus Status { get; set; }
        /// <summary>
        /// The URL where a user can access more information about the product.
        /// </summary>
        public string ProductInfoUrl { get; set; }
        /// <summary>
        /// Getter and Setter Properties - Whether or not the product can be managed.
        /// </summary>
        public bool IsManageable { get; set; }
        /// <summary>
        /// Getter and Setter Properties - The data transfer object for the product family that this
        /// product belongs to.
        /// </summary>
        public ProductFamilyDto ProductFamily { get; set; }


        // CONSTRUCTION
        /// <summary>
        /// Create a new instance.
        /// </summary>
        /// <remarks>
        /// Sets <see cref="ProductId"/> to zero and <see cref="ProductFamily"/> to null.
        /// </remarks>
        public ProductDto() {
            // Zero is rejected by Validate, so a new instance fails validation until a real ID is
            // assigned.
            ProductId = 0;
            // Empty strings keep the text properties non-null for the extension-method checks
            // below.
            Name = string.Empty;
            Description = string.Empty;
            // A product whose status is never set counts as Deprecated.
            Status = ProductStatus.Deprecated;
            ProductInfoUrl = string.Empty;
            ProductFamily = null;
        }


        // VALIDATION
        /// <summary>
        /// Validates the current instance.
        /// </summary>
        /// <param name="val">
        /// The validation context.
        /// </param>
        /// <returns>
        /// A collection of validation errors.
        /// </returns>
        public IEnumerable<ValidationResult> Validate(ValidationContext val) {
            // Make sure that the product has a valid ID
            if(ProductId <= 0) {
                // Catches both a never-assigned ID (the constructor's zero) and negative values.
                yield return new ValidationResult($"The ProductId is invalid: {ProductId}");
            }
            // Make sure that the name is safe and meaningful
            if(this.GetNameValidationErrors(out string[] nameValidationErrors)) {
                // Each name problem becomes its own result, so one bad name can add several
                // entries.
                for(int e = 0; e < nameValidationErrors.Length; ++e) {
                    yield return new ValidationResult(nameValidationErrors[e]);
                }
            }
            // Make sure that the description is safe and meaningful
            if(this.GetDescriptionValidationErrors(out string[] descrValidationErrors)) {
                for(int e = 0; e < descrValidationErrors.Length; ++e) {
                    yield return new ValidationResult(descrValidationErrors[e]);
                }
            }
            // Make sure that the URL is safe
            if(!ProductInfoUrl.TryEnsureUrlIsWellFormed("ProductInfoUrl", out string? urlValidationError, out Uri? validatedUrl)) {
                yield return new ValidationResult(urlValidationError);
            }
            // Make sure that the product status is valid
            if(!Enum.IsDefined(typeof(ProductStatus), Status)) {
                // The property accepts any integer cast to ProductStatus, e.g. from deserialized
                // input. This rejects values with no named member.
                yield return new ValidationResult($"The product status is invalid: {Status}");
            }
            // Make sure that the product family is not null
            if(ProductFamily == null) {
                yield return new ValidationResult("The ProductFamilyDTO that is associated with this product is null.");
            }
            else {
                // The family's checks run lazily, interleaved with this enumeration. Only the
                // message is copied, so any member names on the family's results are lost.
                IEnumerable<ValidationResult> parentResults = ProductFamily.Validate(val);
                foreach(ValidationResult result in parentResults) {
                    yield return new ValidationResult(result.ErrorMessage);
                }
            }
            yield break;
        }
    }
}
