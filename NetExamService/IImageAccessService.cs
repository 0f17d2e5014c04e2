/*
 * Declares a single lookup that returns image contracts for an array of image ids.
 */
using System;
using System.Collections.Generic;

namespace NetExamService
{

    public interface IImageAccessService
    {
        List<SharedNetExam.WCF.ImageContract> GetImages(Guid[] images);
    }

}
